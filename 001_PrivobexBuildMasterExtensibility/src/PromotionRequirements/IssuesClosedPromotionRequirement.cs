/*
 * Promotion requirement that passes only when every issue recorded for the release is closed. It
 * first refuses to judge an application whose issue tracker has never been synchronized, then
 * counts closed issues against the total.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Issues Closed")]
    [Description("Verifies that all issues are closed before a promotion to the pipeline stage.")]
    public sealed class IssuesClosedPromotionRequirement : PromotionRequirement
    {
        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            using (var db = new Context())
            {
                // First throws if the lookup returns no application row.
                var app = (await db.Applications_GetApplicationAsync(context.ApplicationId)).Applications_Extended.First();
                // Applies only to applications with an issue tracker configured; without a first
                // synchronization an empty or partial local issue list would otherwise pass.
                if (app.IssueTracking_Provider_Id != null && app.Issues_LastSynchronized_Date == null)
                    return new PromotionRequirementStatus(PromotionRequirementState.Failure, "Issues have not yet been synchronized with the application's issue tracker.");

                var issues = await db.Issues_GetIssuesAsync(context.ApplicationId, context.ReleaseNumber, null);

                // An empty issue list counts as Success, unlike the change control requirement,
                // which reports NotApplicable when nothing applies.
                if (issues.Count == 0)
                    return new PromotionRequirementStatus(PromotionRequirementState.Success, "There are no issues for this release.");

                var numClosed = issues.Count(i => i.Closed_Indicator);

                // With 3 of 4 issues closed this gives Failure and the text "3/4 issues are
                // closed."
                return new PromotionRequirementStatus(
                    numClosed >= issues.Count ? PromotionRequirementState.Success : PromotionRequirementState.Failure, 
                    new RichDescription(
                        new Hilite(numClosed.ToString()),
                        "/",
                        new Hilite(issues.Count.ToString()),
                        " issues are closed."
                    )
                );
            }
        }

        public override RichDescription GetDescription()
        {
            return new RichDescription("All issues are closed.");
        }
    }
}
