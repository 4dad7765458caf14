/*
 * Runs a shell script through ExecuteScriptActionBase with the shell script type. The only
 * override here is UseProxy, which returns false.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.Actions.Scripting;
using Privobex.BuildMaster.Extensibility.ScriptTypes;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Linux
{
    [DisplayName("Execute Shell Script")]
    [Description("Runs a shell script on the target server.")]
    [CustomEditor(typeof(ExecuteShellScriptActionEditor))]
    public sealed class ExecuteShellScriptAction : ExecuteScriptActionBase<ShellScriptType>
    {
        public override bool UseProxy => false;
    }
}
