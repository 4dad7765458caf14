/*
 * Renders the text of one configuration file instance, with variables replaced, by running the
 * configuration file deployer into an in-memory writer instead of a target. The file is found
 * through the shared lookup, which matches by name or path and prefers the context deployable. The
 * version is the one the release assigns to that file. Null is returned when the instance name is
 * empty, no file matches, or the deployer reports failure. A per-thread nesting counter stops file
 * content that calls this function from recursing without bound during variable replacement.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.Documentation;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.ConfigurationFiles
{
    [ScriptAlias("ConfigurationFileText")]
    [Description("text contents of the specified configuration file instance")]
    [Tag("configuration-files")]
    public sealed class ConfigurationFileTextVariableFunction : ConfigurationFileVariableFunctionBase
    {
        /// <summary>
        /// ThreadLocal gives each thread its own nesting depth, starting at 0, so concurrent
        /// evaluations on other threads do not count against this one.
        /// </summary>
        private static readonly ThreadLocal<int> recursionCount = new ThreadLocal<int>();

        /// <summary>
        /// Gets or sets the instance name of the configuration file.
        /// </summary>
        [VariableFunctionParameter(0)]
        [Description("The instance name of the configuration file.")]
        [ScriptAlias("instance")]
        public string InstanceName
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
        [Description("The name of the configuration file, or defaults to single configuration file for the contextual deployable.")]
        [ScriptAlias("fileName")]
        public string ConfigurationFileName
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the release number.
        /// </summary>
        [VariableFunctionParameter(2, Optional = true)]
        [Description("A specific release number, or defaults to contextual release number.")]
        [ScriptAlias("releaseNum")]
        public string ReleaseNumber
        {
            get;
            set;
        }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var c = context as IBuildMasterContext;
            if (c == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");

            try
            {
                // The increment comes first, inside the try, so the decrement in finally balances
                // it on every exit, including early returns and exceptions. For example, the 31st
                // nested call on one thread throws, and each level then unwinds the count back to
                // 0.
                recursionCount.Value += 1;
                if (recursionCount.Value > 30)
                {
                    throw new InvalidOperationException("$ConfigurationFileText variable function should not call itself.");
                }

                string instanceName = this.InstanceName;
                if (string.IsNullOrEmpty(instanceName))
                    return null;


                var fileName = this.ConfigurationFileName;
                // Only a null ReleaseNumber falls back to the context's release; an empty string
                // is passed through unchanged.
                var releaseNumber = this.ReleaseNumber ?? DB.Releases_GetReleaseById(c.ReleaseId)?.Release_Number;


                var file = this.TryFindConfigurationFile(c, fileName, releaseNumber);
                if (file == null)
                    return null;


                // The deployer is built with the resolved file ID, instance, release version and
                // the file's own variable replacement setting.
                var deployer = new ConfigurationFileDeployer(
                    new ConfigurationFileDeploymentOptions
                    {
                        ConfigurationFileId = file.ConfigurationFile_Id,
                        InstanceName = instanceName,
                        VersionNumber = GetConfigurationFileVersionForDeployment(file, releaseNumber),
                        VariableReplacementCode = file.VariableReplacement_Code
                    }
                );

                using (var sw = new StringWriter())
                {
                    // WriteAsync is waited on synchronously because EvaluateScalar is synchronous.
                    // The context is also cast to IVariableEvaluationContext, so a context without
                    // that interface throws InvalidCastException.
                    if (!deployer.WriteAsync(c, (IVariableEvaluationContext)c, sw).GetAwaiter().GetResult())
                        return null;

                    return sw.ToString();
                }
            }
            finally
            {
                recursionCount.Value -= 1;
            }
        }
    }
}
