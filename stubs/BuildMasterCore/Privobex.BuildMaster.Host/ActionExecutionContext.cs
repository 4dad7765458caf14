// Plain stand-in of the host server: the context of a legacy action in a running execution, made from the context the
// host program builds: its directories (the action's overridden ones taken into account), cancellation and the
// execution's variables.
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Host
{
    public sealed partial class ActionExecutionContext : StandardContext, IActionExecutionContext
    {
        /// <summary>A context with the ids and agent of <paramref name="context"/>; its directories are those of the
        /// working directory (else the server's base working directory), or the ones the action overrides (relative to them).</summary>
        public ActionExecutionContext(StandardContext context, ActionBase action, CancellationToken cancellationToken)
        {
            foreach (var property in typeof(StandardContext).GetProperties().Where(p => p.CanRead && p.CanWrite))
                property.SetValue(this, property.GetValue(context));
            this.CancellationToken = cancellationToken;
            this.BaseWorkingDirectory ??= CoreConfig.BaseWorkingDirectory;
            this.SourceDirectory ??= Path.Combine(this.BaseWorkingDirectory, "SRC");
            this.TargetDirectory ??= Path.Combine(this.BaseWorkingDirectory, "TRG");
            this.TempDirectory ??= Path.Combine(this.BaseWorkingDirectory, "TMP");
            foreach (var v in DB.Table("ExecutionVariables").Where(r => (int?)r["Execution_Id"] == this.ExecutionId))
                this.Variables[(string)v["Variable_Name"]] = (string)v["Variable_Value"];
            if (action is AgentBasedActionBase agentBased)
            {
                this.SourceDirectory = Path.Combine(this.SourceDirectory, agentBased.OverriddenSourceDirectory ?? string.Empty);
                this.TargetDirectory = Path.Combine(this.TargetDirectory, agentBased.OverriddenTargetDirectory ?? string.Empty);
            }
        }

        public CancellationToken CancellationToken { get; }
        /// <summary>The variables the execution has set at run time (rows of ExecutionVariables).</summary>
        public IDictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
