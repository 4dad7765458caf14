/*
 * Returns the description of an application: the one named by the optional appName argument, or
 * else the context's application. It returns an empty string when nothing is found.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Application
{
    /// <summary>
    /// Description of the current or specified application
    /// </summary>
    [ScriptAlias("ApplicationDescription")]
    [Description("description of the current or specified application")]
    [Tag("applications")]
    public sealed class ApplicationDescriptionVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        [ScriptAlias("appName")]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            IBuildMasterContext bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");

            // A given name takes precedence over the context; an unknown name yields an empty
            // string, not an error.
            if (!string.IsNullOrEmpty(this.ApplicationName))
                return ApplicationCache.GetApplication(this.ApplicationName)?.Application_Description ?? string.Empty;
            
            // Falls back to the context's application ID; a null description becomes an empty
            // string.
            if (bmContext.ApplicationId.HasValue) 
                return ApplicationCache.GetApplication(bmContext.ApplicationId.Value).Application_Description ?? string.Empty;

            // Reached when no name is given and the context has no application.
            return string.Empty;
        }
    }
}
