/*
 * Returns the name of the context's application, or an empty string when the context has no
 * application ID or the cache has no entry for it.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Application
{
    /// <summary>
    /// name of the current application
    /// </summary>
    [ScriptAlias("ApplicationName")]
    [Description("name of the current application")]
    [Tag("applications")]
    public sealed class ApplicationNameVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            // Contexts without BuildMaster application data are rejected.
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");
            return bmContext.ApplicationId.HasValue ? ApplicationCache.GetApplication(bmContext.ApplicationId.Value)?.Application_Name ?? string.Empty : string.Empty;
        }
    }
}
