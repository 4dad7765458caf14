/*
 * Promotion requirement that passes only when every change control linked to the promotion's
 * target environments, optionally narrowed to one group, has a recorded performance in one of
 * those environments. GetStatusAsync first builds the list of applicable environment links,
 * returns NotApplicable if it is empty, then loads performances and compares counts.
 * GetDescription gives the rule text shown for the requirement.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Change Controls Performed")]
    [Description("Verifies that change controls have been performed.")]
    [CustomEditor(typeof(ChangeControlsPromotionRequirementEditor))]
    public sealed class ChangeControlsPromotionRequirement : PromotionRequirement
    {
        /// <summary>
        /// Null or empty means every group; otherwise matched case-insensitively against each
        /// change control's group name.
        /// </summary>
        [Persistent]
        [DisplayName("Group name")]
        [PlaceholderText("All groups")]
        public string GroupName { get; set; }

        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            using (var db = new Context())
            {
                var changeControlInfo = await db.ChangeControls_GetChangeControlsAsync(context.ApplicationId, context.ReleaseNumber, YNIndicator.No, null);
                var changeControlEnvironments = changeControlInfo.ChangeControlEnvironments_Extended;

                // Each environment link is paired with its change control through Single, which
                // throws unless exactly one control has the link's id. The list holds one entry
                // per control per target environment, so a control linked to two target
                // environments appears twice.
                var requirements = changeControlEnvironments
                    .Where(cce => context.EnvironmentIds.Contains(cce.Environment_Id))
                    .Select(cce => new
                    {
                        cce = cce,
                        cc = changeControlInfo.ChangeControls_Extended.Single(c => cce.ChangeControl_Id == c.ChangeControl_Id)
                    })
                    .Where(a => string.IsNullOrEmpty(this.GroupName) || string.Equals(a.cc.Group_Name, this.GroupName, System.StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.cce)
                    .ToList();

                // Nothing to check yields NotApplicable rather than Success.
                if (requirements.Count == 0)
                    return new PromotionRequirementStatus(PromotionRequirementState.NotApplicable, "There are no change controls.");

                var performances = await db.ChangeControls_GetChangeControlPerformancesAsync(context.ApplicationId, null, context.ReleaseNumber, YNIndicator.No, null, null);
                // Set of change control ids performed in any target environment, with duplicates
                // collapsed.
                var assignments = performances
                    .Where(p => context.EnvironmentIds.Contains(p.Environment_Id))
                    .Select(p => p.ChangeControl_Id)
                    .ToSortedSet();

                // A performance in any target environment satisfies every link of that control:
                // control 5 linked to environments 1 and 2 but performed only in environment 1
                // counts as 2 of 2.
                var performedCount = requirements.Count(c => assignments.Contains(c.ChangeControl_Id));

                // Success only when every counted link is performed, e.g. "3/4 change controls
                // performed." is Failure.
                return new PromotionRequirementStatus(
                    performedCount >= requirements.Count ? PromotionRequirementState.Success : PromotionRequirementState.Failure, 
                    new RichDescription(new Hilite(performedCount.ToString()), "/", new Hilite(requirements.Count.ToString()), " change controls performed.")
                );
            }
        }

        public override RichDescription GetDescription()
        {
            if (string.IsNullOrEmpty(this.GroupName))
                return new RichDescription("All change controls have been performed.");
            else
                return new RichDescription("All change controls in ", new Hilite(this.GroupName), " group have been performed.");
        }
    }
}
