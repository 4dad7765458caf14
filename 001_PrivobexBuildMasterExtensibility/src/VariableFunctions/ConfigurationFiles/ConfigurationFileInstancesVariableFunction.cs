/*
 * Lists the instance names of a configuration file, matched by its file path, within an
 * application. The application is taken from the cache when a name is given, and otherwise from
 * the execution context. The function first collects the IDs of every configuration file whose
 * path matches, then keeps the instances that belong to any of those IDs.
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
    [ScriptAlias("ConfigurationFileInstances")]
    [Description("list configuration file instances defined for an application")]
    [Tag("configuration-files")]
    public sealed class ConfigurationFileInstancesVariableFunction : VectorVariableFunction
    {
        /// <summary>
        /// Gets or sets the name of the configuration file.
        /// </summary>
        [VariableFunctionParameter(0)]
        [Description("The name of the configuration file.")]
        [ScriptAlias("configurationFileName")]
        public string ConfigurationFileName
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the name of the application
        /// </summary>
        [VariableFunctionParameter(1, Optional = true)]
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
            // Only null counts as unset here. An empty string is still looked up in the cache by
            // name, which gives no application and therefore an empty result.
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
            // Matching uses FilePath_Text, not ConfigurationFile_Name, and ignores case. A set of
            // IDs is kept because several files can share one path.
            IEnumerable<int> fileIds = from f in data.ConfigurationFiles_Extended
                                       where f.FilePath_Text.Equals(this.ConfigurationFileName, StringComparison.OrdinalIgnoreCase)
                                       select f.ConfigurationFile_Id;


            // The instance rows are fetched now, but the filter is deferred until the caller
            // enumerates the result. A name appears once for each matching instance row, so
            // duplicates are possible across files.
            return from i in DB.ConfigurationFiles_GetConfigurationFileInstances(applicationId)
                   where fileIds.Contains(i.ConfigurationFile_Id)
                   select i.Instance_Name;
        }
    }
}
