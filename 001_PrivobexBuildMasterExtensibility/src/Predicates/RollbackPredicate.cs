using System;
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
	/// <summary>
	/// A predicate which is true if the current execution is a rollback.
	/// </summary>
	[Serializable]
    [DisplayName("Rollback")]
    [Description("Tests whether the current execution is a rollback.")]
    [CustomEditor(typeof(RollbackPredicateEditor))]
    public sealed class RollbackPredicate : PredicateBase
    {
        /// <summary>
        /// Returns true if true when the execution is a rollback; otherwise returns false if the execution is not a rollback.
        /// </summary>
        [Persistent]
        public bool TrueOnRollback { get; set; }

        /// <summary>
        /// Returns whether the current execution is a rollback.
        /// </summary>
        /// <param name="context">The action execution context.</param>
        /// <returns>True if the current execution is a rollback; otherwise false.</returns>
        public override bool Evaluate(IActionExecutionContext context)
        {
            // Rollback means a later build already completed promotion to the current stage; if no
            // later build did, this is a forward deployment.
            var isRollback = IsRollback(context);
            // TrueOnRollback flips the result, so one predicate covers both "is" and "is not a
            // rollback".
            return this.TrueOnRollback ? isRollback : !isRollback;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // The text matches the editor's radio button labels, so the summary reads the same as
            // the choice made.
            return this.TrueOnRollback ? "Execution is a rollback" : "Execution is not a rollback";
        }

        /// <summary>
        /// Returns true if the executon is a rollback.
        /// </summary>
        /// <param name="context">The execution context.</param>
        /// <returns>True if the context represents a rollback; otherwise false.</returns>
        private static bool IsRollback(IActionExecutionContext context)
        {
            // get current build
            var currentBuild = Data.DB.Builds_GetBuild(context.ApplicationId, context.ReleaseNumber, context.BuildNumber);
            // get current build sequence for build comparisons
            long buildSequence = currentBuild.Build_Sequence;
            // select all builds for the current application to test completed promotions
            var buildFromApps = Data.DB.Builds_GetBuilds(context.ApplicationId, null);
            // get current execution for pipeline stage comparison
            var build = Data.DB.Builds_GetExecution(context.ExecutionId);

            // loop through builds, looking for a later build with a completed promotion
            // to the same pipeline stage as the current execution
            foreach (var buildFromApp in buildFromApps)
            {
                // Builds compare by release sequence first, then by build sequence within the same
                // release, so only strictly later builds are considered.
                long releaseSequence = buildFromApp.Release_Sequence ?? 0;
                // The current build itself never counts, because its build sequence is equal, not
                // greater.
                if (releaseSequence > context.NumericReleaseNumber || (releaseSequence == context.NumericReleaseNumber && buildFromApp.Build_Sequence > buildSequence))
                {
                    // Promotions are read per candidate build, so the cost grows with the number
                    // of later builds.
                    var promotions = Data.DB.Builds_GetPromotions(context.ApplicationId, buildFromApp.Release_Number, buildFromApp.Build_Number);
                    foreach (var promotion in promotions)
                    {
                        // Only completed promotions count; a pending or failed promotion to the
                        // same stage does not make this a rollback.
                        if (promotion.PipelineStage_Name == build.PipelineStage_Name && promotion.PromotionStatus_Name == Data.Domains.PromotionStatus.Completed)
                            return true;
                    }
                }
            }

            // Reached when no builds follow this one, including an application with a single
            // build.
            return false;
        }
    }
}
