/*
 * Allows promotion only once every database change script of the release has run successfully in
 * all of the promotion's target environments. It loads the release's scripts and then their
 * executions, and matches them in memory by script and environment id. It then reports how many
 * scripts are done against the total.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Change Scripts Executed")]
    [Description("Verifies that the release's database change scripts have run successfully in the target environments.")]
    [CustomEditor(typeof(ChangeScriptsPromotionRequirementEditor))]
    public sealed class ChangeScriptsPromotionRequirement : PromotionRequirement
    {
        public override async Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            using (var db = new DB.Context())
            {
                var scripts = await db.DatabaseChangeScripts_GetChangeScriptsAsync(context.ApplicationId, context.ReleaseNumber);
                // With no scripts, the requirement is not applicable rather than passed, and
                // executions are never queried.
                if (scripts.Length == 0)
                    return new PromotionRequirementStatus(PromotionRequirementState.NotApplicable, "There are no change scripts.");

                var executions = await db.DatabaseChangeScripts_GetExecutionsAsync(context.ApplicationId, context.ReleaseNumber);

                // A script counts once it has run successfully in every target environment.
                var executedCount = scripts.Count(s => context.EnvironmentIds.All(envId => executions.Any(e => e.Script_Id == s.Script_Id && e.Environment_Id == envId && e.Success_Indicator)));

                // Example: with 3 scripts, where two succeeded in both target environments and one
                // failed in one of them, the result is Failure with "2/3 change scripts executed."
                // Failed runs are ignored once a success exists for that environment. With no
                // target environments, All is true for every script, so the result is Success.
                return new PromotionRequirementStatus(
                    executedCount >= scripts.Length ? PromotionRequirementState.Success : PromotionRequirementState.Failure,
                    new RichDescription(new Hilite(executedCount.ToString()), "/", new Hilite(scripts.Length.ToString()), " change scripts executed.")
                );
            }
        }

        public override RichDescription GetDescription()
        {
            return new RichDescription("All change scripts have been executed.");
        }
    }
}
