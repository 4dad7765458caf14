/*
 * Resolves an application's numeric id as a string, either by looking up an optional name argument
 * or from the running context. The context must implement IGenericBuildMasterContext. An unmatched
 * name or an absent id yields an empty string.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Providers;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Application
{
    [Undisclosed]
    [ScriptAlias("ApplicationId")]
    [LegacyAlias("APPID")]
    public sealed class ApplicationIdVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// Optional first argument. When it is null or empty, the context's own application id is
        /// used instead.
        /// </summary>
        [VariableFunctionParameter(0, Optional = true)]
        public string ApplicationName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // The context type is checked before the name argument is read, so an unsupported
            // context throws even when a name is supplied.
            if (!(context is IGenericBuildMasterContext bmContext))
                throw new NotSupportedException($"An instance of {nameof(IGenericBuildMasterContext)} is required for this variable function");

            if (!string.IsNullOrEmpty(this.ApplicationName))
            {
                // The name is matched case-insensitively and the first hit wins. No hit returns an
                // empty string rather than throwing.
                var app = DB.Applications_GetApplications().FirstOrDefault(a => this.ApplicationName.Equals(a.Application_Name, StringComparison.OrdinalIgnoreCase));
                return app?.Application_Id.ToString() ?? string.Empty;
            }
            else
            {
                return bmContext.ApplicationId.HasValue ? bmContext.ApplicationId.Value.ToString() : string.Empty;
            }
        }
    }
}
