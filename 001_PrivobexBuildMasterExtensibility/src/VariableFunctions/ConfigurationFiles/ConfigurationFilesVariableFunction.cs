/*
 * Lists the file paths of every configuration file defined for an application. The application
 * comes from the cache by name when given, and otherwise from the execution context; an empty list
 * is returned when neither resolves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.Documentation;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.ConfigurationFiles
{
    [ScriptAlias("ConfigurationFiles")]
    [Description("list configuration files defined for an application")]
    [Tag("configuration-files")]
    public sealed class ConfigurationFilesVariableFunction : VectorVariableFunction
    {
        /// <summary>
        /// Gets or sets the name of the application
        /// </summary>
        [VariableFunctionParameter(0, Optional = true)]
        [Description("The name of the application.")]
        [ScriptAlias("appName")]
        public string ApplicationName
        {
            get;
            set;
        }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var c = context as IBuildMasterContext;
            if (c == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");

            int? applicationId = null;
            // Only null means unset, so an empty name is looked up and yields an empty list.
            if (this.ApplicationName != null)
            {
                applicationId = Privobex.BuildMaster.ApplicationCache.GetApplication(this.ApplicationName)?.Application_Id;
            }
            else
            {
                applicationId = c.ApplicationId;
            }

            if (applicationId == null)
                return Enumerable.Empty<string>();

            var data = DB.ConfigurationFiles_GetConfigurationFiles(applicationId);
            // The result is FilePath_Text, not the configuration file name, and duplicate paths
            // are kept. The projection runs when the caller enumerates it.
            return from f in data.ConfigurationFiles_Extended
                   select f.FilePath_Text;
        }
    }
}
