/*
 * Reuses the generic script action editor for shell scripts, with ShowVariables turned off.
 */
using Privobex.BuildMaster.Extensibility.ScriptTypes;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Actions.Linux
{
    internal sealed class ExecuteShellScriptActionEditor : ExecuteScriptActionEditor<ShellScriptType, ExecuteShellScriptAction>
    {
        protected override bool ShowVariables => false;
    }
}
