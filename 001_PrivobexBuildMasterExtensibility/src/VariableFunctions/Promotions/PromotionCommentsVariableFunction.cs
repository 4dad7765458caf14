/*
 * Returns the comments entered on a build's promotion to a pipeline stage, for scripts as
 * $PromotionComments. It resolves the application, release, build and stage in that order, each
 * from an explicit argument when one is given and from the context otherwise. It fails with
 * ExecutionFailureException, naming the first value it cannot resolve.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Promotions
{
    [ScriptAlias("PromotionComments")]
    [Description("Returns the comments for the specified promotion, or the promotion in the current context if values are not specified.")]
    [Example(@"# Stores comments from the current promotion in a variable
set $comments = $PromotionComments;")]
    [Example(@"# Stores comments from the promotion to Production in build 10 of release 1.0.0 of the current application
set $comments = $PromotionComments(Production, 10, 1.0.0);")]
    public sealed class PromotionCommentsVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        public string StageName { get; set; }
        [VariableFunctionParameter(1, Optional = true)]
        public string BuildNumber { get; set; }
        [VariableFunctionParameter(2, Optional = true)]
        public string ReleaseNumber { get; set; }
        [VariableFunctionParameter(3, Optional = true)]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // This is a direct cast, so a context of another type throws InvalidCastException
            // rather than the NotSupportedException the package functions raise.
            var stdcontext = (IBuildMasterContext)context;

            // determine application id first
            int appId;
            if (!string.IsNullOrEmpty(this.ApplicationName))
            {
                appId = ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id ?? throw new ExecutionFailureException($"Cannot evaluate $PromotionComments: application \"{this.ApplicationName}\" not found.");
            }
            else
            {
                appId = stdcontext.ApplicationId ?? throw new ExecutionFailureException("Cannot evaluate $PromotionComments: No application was specified and there is no application in context.");
            }

            // The throw sits inside the else branch only. The release is resolved even when no
            // build number is given, so a missing release fails before the build is considered.
            var release = !string.IsNullOrEmpty(this.ReleaseNumber) ? this.ReleaseNumber : DB.Releases_GetReleaseSlimById(stdcontext.ReleaseId)?.Release_Number ?? throw new ExecutionFailureException("Cannot evaluate $PromotionComments: No release was specified and there is no release in context.");
            // With no build number, the context's build is used as it is and the application and
            // release go unused. With a build number, the build is looked up under the resolved
            // application and release, and a failed lookup throws the same no-build message.
            var build = (string.IsNullOrEmpty(this.BuildNumber) ? stdcontext.BuildId : DB.Builds_GetBuild(appId, release, this.BuildNumber)?.Build_Id) ?? throw new ExecutionFailureException("Cannot evaluate $PromotionComments: No build was specified and there is no build in context.");
            // An explicit stage name always wins, and the context's stage is used only as a
            // fallback.
            var stage = !string.IsNullOrEmpty(this.StageName) ? this.StageName : stdcontext.PipelineStageName ?? throw new ExecutionFailureException("Cannot evaluate $PromotionComments: No pipeline stage was specified and there is no pipeline stage in context.");

            // Stage names match ignoring case and the first match wins; if the build has no
            // promotion to that stage, the result is an empty string, not an error.
            BuildPromotions_Extended promotion = DB.Builds_GetPromotions(build).FirstOrDefault(p => string.Equals(p.PipelineStage_Name, stage, StringComparison.OrdinalIgnoreCase));

            return promotion?.Comments_Text ?? string.Empty;
        }
    }
}
