/*
 * Reports the status name of the current execution, optionally replaced with "Warning" when the
 * execution logged warnings. With no execution id in the context, or no execution record found, an
 * empty string is returned.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;
using Privobex.Web;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Execution
{
    [Undisclosed]
    [ScriptAlias("ExecutionStatus")]
    public sealed class ExecutionStatusVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// Defaults to false, so the plain status name is returned unless a caller passes true.
        /// </summary>
        [VariableFunctionParameter(0, Optional = true)]
        [DisplayName("includeWarning")]
        [Description("A boolean value indicating whether to include \"warning\" as a status.")]
        public bool IncludeWarning { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (context.ExecutionId.HasValue)
            {
                bool includeWarning = this.IncludeWarning;

                var ex = DB.Builds_GetExecution(context.ExecutionId);
                if (ex != null)
                {
                    // When includeWarning is true and the warning indicator is Yes, "Warning"
                    // replaces the stored status. In every other case the stored status name is
                    // returned unchanged.
                    if (includeWarning)
                    {
                        if (ex.WarningLogEntry_Indicator == Domains.YN.Yes)
                        {
                            return "Warning";
                        }
                        else
                        {
                            return ex.ExecutionStatus_Name;
                        }
                    }
                    else
                    {
                        return ex.ExecutionStatus_Name;
                    }
                }
            }

            return string.Empty;
        }
    }
}
