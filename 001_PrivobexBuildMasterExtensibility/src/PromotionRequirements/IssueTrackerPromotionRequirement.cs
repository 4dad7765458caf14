/*
 * Decides whether a release may be promoted by checking that every issue recorded for the
 * application and release has one of the configured statuses. GetStatusAsync reads the application
 * and its issues inside one database context. It does all status matching in memory after that
 * context is disposed. GetDescription renders the rule itself without touching the database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Issues in Status")]
    [Description("Verifies that issues are in a certain status before a promotion to the pipeline stage.")]
    [CustomEditor(typeof(IssueTrackerPromotionRequirementEditor))]
    public sealed class IssueTrackerPromotionRequirement : PromotionRequirement
    {
        /// <summary>
        /// Status names to match. When this is null or empty, the requirement approves once issues
        /// are loaded.
        /// </summary>
        [Persistent]
        [DisplayName("Required status")]
        [PlaceholderText("any status")]
        public string[] RequiredStatuses { get; set; }

        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            Applications_Extended application;
            IList<Issues_Extended> issues;

            using (var db = new DB.Context())
            {
                var applications = await db.Applications_GetApplicationAsync(context.ApplicationId);
                application = applications.Applications_Extended.First();

                // Only applications linked to an issue tracker need a completed synchronization.
                // Without a tracker, a missing sync date does not block, and issues are read
                // directly.
                if (application.IssueTracking_Provider_Id != null)
                {
                    if (application.Issues_LastSynchronized_Date == null)
                    {
                        return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, "Issues have not yet been synchronized with the application's issue tracker.");
                    }
                }

                issues = await db.Issues_GetIssuesAsync(context.ApplicationId, context.ReleaseNumber);
            }

            // A release with no issues is approved at once, before the configured statuses are
            // looked at.
            if (issues.Count == 0)
            {
                return new PromotionRequirementStatus(PromotionRequirementState.Approved, "There are no issues for this release.");
            }

            // The set uses an ordinal ignore-case comparer, so "Closed" and "closed" collapse into
            // one entry and match issue status text in any casing.
            var requiredStatuses = new HashSet<string>(RequiredStatuses ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (!requiredStatuses.Any())
            {
                return new PromotionRequirementStatus(PromotionRequirementState.Approved, "There are no required issue statuses configured.");
            }

            // For example, required {Resolved, Closed} with five issues, four of them in one of
            // those statuses, gives count 4. The state is then NotApproved, and the text reads
            // "4/5 issues are " followed by the lowercased status list.
            int count = issues.Count(i => requiredStatuses.Contains(i.IssueTracker_IssueStatus_Text));

            return new PromotionRequirementStatus(
                (count >= issues.Count) ? PromotionRequirementState.Approved : PromotionRequirementState.NotApproved,
                new RichDescription(
                    new Hilite(count.ToString()),
                    "/",
                    new Hilite(issues.Count.ToString()),
                    " issues are ",
                    FormatFriendlyList(requiredStatuses.Select(s => s.ToLowerInvariant())),
                    "."
                )
            );
        }
        public override RichDescription GetDescription()
        {
            return new RichDescription(
                "All issues are ",
                FormatFriendlyList((this.RequiredStatuses ?? new string[0]).Select(s => s.ToLowerInvariant())),
                "."
            );
        }
    }
}
