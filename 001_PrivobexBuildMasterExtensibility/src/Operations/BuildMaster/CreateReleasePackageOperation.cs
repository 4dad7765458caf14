/*
 * Implements the Create-Build operation by supplying build creation to the shared base, which
 * handles release selection, waiting and progress. For each release number, CreateExecutionsAsync
 * creates a build, optionally stores build variables, promotes the build to the first stage of its
 * pipeline and deploys it. It collects the deployment ids, which the base then waits on.
 * GetDescription renders a readable summary from the raw configuration values for the editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    [ScriptAlias("Create-Build")]
    [ScriptAlias("Create-ReleasePackage", Obsolete = true)]
    [DisplayName("Create Build")]
    [Privobex.Documentation.Tag("buildmaster")]
    [Privobex.Documentation.Tag("releases")]
    [Description("Creates a new build in BuildMaster of an application, and optionally waits for it to complete.")]
    [ScriptNamespace("BuildMaster", PreferUnqualified = true)]
    [Note("When all releases is specified, then a build in *each* release will be created.")]
    [Note("When FailIfCannotCreate is specified, the execution will halt if there are no valid builds to create; for example, if the targeted release number doesn't exist. Otherwise, a warning will be issued.")]
    [Example(@"Create-Build
(
    Application: Hdars.Packager,
    ReleaseNumber: latest,
    Variables: %(ReleaseCandidate: true, PackageType: $PackageType)
);")]
    public sealed class CreateReleasePackageOperation : CreateOrDeployReleasePackageOperationBase
    {
        /// <summary>
        /// The initializer runs before the base constructor, which sets the same value again
        /// through this override.
        /// </summary>
        [Category("Execution")]
        [ScriptAlias("Wait")]
        [DefaultValue(true)]
        [DisplayName("Wait for execution")]
        public override bool WaitUntilExecutionCompletes { get; set; } = true;
        [Required]
        [ScriptAlias("Application")]
        [DisplayName("In application")]
        [SuggestableValue(typeof(ApplicationNameSuggestionProvider))]
        public override string TargetApplicationName { get; set; }
        /// <summary>
        /// Besides a specific number, "latest" and "all", an empty value asks the base class for a
        /// build with no release.
        /// </summary>
        [ScriptAlias("ReleaseNumber")]
        [DefaultValue("latest")]
        [DisplayName("For release number")]
        [Description("This may be a specific release number, \"latest\" or \"all\".")]
        public override string ReleaseNumber { get; set; }
        /// <summary>
        /// Passed unchanged to build creation for every release.
        /// </summary>
        [ScriptAlias("Pipeline")]
        [DisplayName("With pipeline")]
        [Description("This is used if ReleaseNumber is empty.")]
        public string PipelineName { get; set; }
        [ScriptAlias("Variables")]
        [DisplayName("Build variables")]
        [FieldEditMode(FieldEditMode.Multiline)]
        [PlaceholderText("%(var1: 1000, var2: $HdarFsServer, ...)")]
        public IDictionary<string, RuntimeValue> ReleasePackageVariables { get; set; }
        [Category("Execution")]
        [ScriptAlias("ForcePromotion")]
        [DisplayName("Force past gate")]
        public override bool Force { get; set; }
        /// <summary>
        /// The new modifier exposes the base class's protected flag as a public script property
        /// while keeping one shared value, so the base's log-level choices read what the script
        /// set.
        /// </summary>
        [Category("Execution")]
        [ScriptAlias("FailIfCannotCreate")]
        [DisplayName("Fail if nothing created")]
        public new bool FailIfCannotCreate { get => base.FailIfCannotCreate; set => base.FailIfCannotCreate = value; }

        protected override async Task<int[]> CreateExecutionsAsync(Applications_Extended application, string[] releaseNumbers)
        {
            var executionIds = new List<int>();

            foreach (var releaseNumber in releaseNumbers)
            {
                this.LogDebug($"Creating build of {application.Application_Name}{AH.ConcatNE(" ", releaseNumber)}...");
                // releaseNumber is null when the base chose a build with no release.
                var model = await BuildModel.CreateBuildAsync(application.Application_Id, releaseNumber, null, this.PipelineName, null, null);
                if (this.ReleasePackageVariables != null)
                {
                    this.LogDebug("Setting build variables...");
                    foreach (var var in this.ReleasePackageVariables)
                    {
                        this.LogDebug($"Setting {var.Key}={var.Value}...");
                        // Each variable is written through a new database context; vector and map
                        // values keep their type, any other value is stored as scalar, and every
                        // value is stored as the UTF-8 bytes of its string form.
                        await new DB.Context(false).Variables_CreateOrUpdateBuildVariableAsync(
                            buildId: model.BuildId,
                            name: var.Key,
                            type: var.Value.ValueType == RuntimeValueType.Vector ? Data.Domains.VariableValueType.Vector : var.Value.ValueType == RuntimeValueType.Map ? Data.Domains.VariableValueType.Map : Data.Domains.VariableValueType.Scalar,
                            value: PrivobexLib.UTF8Encoding.GetBytes(ProcessedString.FromRuntimeValue(var.Value).ToString()),
                            promote: false,
                            yn: false);
                    }
                }

                // The build is always promoted to the pipeline's first stage; Force is handed to
                // the promotion, and the promotion id it returns is what the deployment is based
                // on.
                int promotionId = await model.PromoteBuildAsync(model.Pipeline.Stages[0].Name, null, this.Force);
                int deploymentId = await model.DeployBuildAsync(promotionId, additionalVariableOverrides: null);

                this.LogInformation($"Created {application.Application_Name}{AH.ConcatNE(" ", releaseNumber)} build {model.Build.Build_Number} (execution: #{deploymentId}).");

                // The deployment id is what the base class treats as the execution id when it
                // waits and reports progress.
                executionIds.Add(deploymentId);
            }

            return executionIds.ToArray();
        }
        /// <summary>
        /// Works from unevaluated configuration strings, so it can describe an operation without
        /// running it; the wait clause appears only when the stored value reads "true" in any case.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            RichDescription desc;
            OperationConfigurationValue releaseNumber = config["ReleaseNumber"];
            if (string.Equals((string)releaseNumber, "all", StringComparison.OrdinalIgnoreCase))
            {
                desc = new RichDescription("for ", new Hilite("all"), " active releases");
            }
            else if (string.Equals((string)releaseNumber, "latest", StringComparison.OrdinalIgnoreCase))
            {
                desc = new RichDescription("for the ", new Hilite("latest"), " active release");
            }
            else
            {
                desc = new RichDescription("for release ", new Hilite((string)releaseNumber));
            }

            if (bool.TrueString.Equals((string)config["WaitUntilExecutionCompletes"], StringComparison.OrdinalIgnoreCase))
            {
                desc.AppendContent(" and wait until complete");
            }

            return new ExtendedRichDescription
            (
                new RichDescription("Create Build in ", new Hilite((string)config["TargetApplicationName"])),
                desc
            );
        }
    }
}
