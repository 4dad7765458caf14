/*
 * Returns the context's application ID, or null when the context has none.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Web;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Applications
{
    /// <summary>
    /// ID of the current application
    /// </summary>
    [ScriptAlias("ApplicationId")]
    [Description("ID of the current application")]
    [Tag("applications")]
    public sealed class ApplicationIdVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            // Any context that is not an IBuildMasterContext is rejected before its application ID
            // is read.
            if (!(context is IBuildMasterContext))
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this function");

            // A missing ID boxes to null rather than zero.
            return bmContext?.ApplicationId;
        }
    }
}
