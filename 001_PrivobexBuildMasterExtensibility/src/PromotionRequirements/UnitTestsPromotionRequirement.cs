/*
 * Approves a promotion when the unit tests recorded for a build's most recent executions have
 * passed. GetStatusAsync collects the executions for the application, release and build and keeps
 * the newest per pipeline stage and target. It then gathers their test results, optionally
 * narrowed to one group, and counts outcomes in memory. Having no executions or no results yields
 * Indeterminate rather than a pass or a fail.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Unit Tests")]
    [Description("Verifies that unit tests have passed in the last execution.")]
    [CustomEditor(typeof(UnitTestsPromotionRequirementEditor))]
    public sealed class UnitTestsPromotionRequirement : PromotionRequirement
    {
        [Persistent]
        [DisplayName("Unit test group")]
        [PlaceholderText("all groups")]
        public string TestGroupName { get; set; }

        /// <summary>
        /// When false, inconclusive tests count toward approval; when true, they count against it.
        /// </summary>
        [Persistent]
        [DisplayName("Treat inconclusive as failure")]
        public bool InconclusiveIsFailure { get; set; }

        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            var results = new List<BuildTestResults_Extended>();

            using (var db = new DB.Context())
            {
                var executions = await db.Builds_GetExecutionsAsync(context.ApplicationId, context.ReleaseNumber, context.BuildNumber);
                if (executions.Count == 0)
                {
                    return new PromotionRequirementStatus(PromotionRequirementState.Indeterminate, "There was no previous execution.");
                }

                // Groups executions by stage name and target index and keeps the row with the
                // highest Execution_Id in each group. A rerun therefore replaces an earlier run of
                // the same stage target.
                var latestExecutions = from e in executions
                                       group e by new { e.PipelineStage_Name, e.PipelineStageTarget_Index } into g
                                       select g.OrderByDescending(e => e.Execution_Id).First();

                foreach (var execution in latestExecutions)
                {
                    results.AddRange(await db.BuildTestResults_GetTestResultsAsync(execution.Execution_Id, AH.NullIf(this.TestGroupName, string.Empty)));
                }
            }

            if (results.Count == 0)
            {
                if (string.IsNullOrEmpty(this.TestGroupName))
                {
                    return new PromotionRequirementStatus(PromotionRequirementState.Indeterminate, new RichDescription("No unit tests were run."));
                }
                
                return new PromotionRequirementStatus(PromotionRequirementState.Indeterminate, new RichDescription("No unit tests in the ", new Hilite(TestGroupName), " were run."));
            }

            int inconclusiveCount = results.Count(t => t.TestStatus_Code == TestStatusCodes.Inconclusive);
            int passedCount = results.Count(t => t.TestStatus_Code == TestStatusCodes.Passed);

            // The denominator leaves out inconclusive tests. For example, 6 passed, 1 inconclusive
            // and 1 failed out of 8 reads "6/7 unit tests have passed. (1 test was
            // inconclusive.)".
            var description = new RichDescription(new Hilite(passedCount.ToString()), "/", new Hilite((results.Count - inconclusiveCount).ToString()), " unit tests", string.IsNullOrEmpty(TestGroupName) ? (object)string.Empty : new object[] { " for ", new Hilite(TestGroupName) }, " have passed.");
            if (inconclusiveCount != 0)
            {
                description.AppendContent(" (", new Hilite(inconclusiveCount.ToString()), (inconclusiveCount == 1) ? " test was" : " tests were", " inconclusive.)");
            }
            // Any status other than passed or inconclusive counts against approval. With 7 passed
            // and 1 inconclusive out of 8, the sum is 8 >= 8 and it approves. With
            // InconclusiveIsFailure set, the sum is 7 < 8 and it does not.
            return new PromotionRequirementStatus((passedCount + (this.InconclusiveIsFailure ? 0 : inconclusiveCount)) >= results.Count ? PromotionRequirementState.Approved : PromotionRequirementState.NotApproved, description);
        }
        public override RichDescription GetDescription()
        {
            if (string.IsNullOrEmpty(this.TestGroupName))
            {
                return new RichDescription("All unit tests have passed.");
            }
            else
            {
                return new RichDescription("All unit tests in the ", new Hilite(this.TestGroupName), " group have passed.");
            }
        }
    }
}
