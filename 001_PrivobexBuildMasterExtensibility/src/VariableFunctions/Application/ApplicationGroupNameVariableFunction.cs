/*
 * Returns the group name of the context's application, or an empty string when there is no
 * application or it has no group name.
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
    /// name of the current application group
    /// </summary>
    [ScriptAlias("ApplicationGroupName")]
    [Description("name of the current application group")]
    [Tag("applications")]
    public sealed class ApplicationGroupNameVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            // Any other context type is rejected, even though only the application ID is used.
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");
            return bmContext.ApplicationId.HasValue ? ApplicationCache.GetApplication(bmContext.ApplicationId.Value).ApplicationGroup_Name ?? string.Empty : string.Empty;
        }
    }
}
