/*
 * Runs an OtterScript stored in a raft by looking it up by name and passing its content to the
 * inherited nested-script flow. It exposes Parameters under a script alias so that named values
 * reach the base class's parameter matching. It also implements IScriptingOperation, but its
 * arguments and environment variables are always null. A script that cannot be found is logged as
 * an error, and the base then skips execution.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.BuildMaster.Extensibility.ScriptingProviders;
using Privobex.Extensibility.ScriptLanguages;

#nullable enable

namespace Privobex.BuildMaster.Extensibility.Operations.OtterScript;

[DisplayName("OSCall")]
[ScriptAlias("OSCall")]
[Description("Executes an OtterScript Script stored in a raft.")]
[DefaultProperty(nameof(ScriptName))]
public sealed class OSCallOperation : InvokeOtterScriptOperationBase, IScriptingOperation
{
    [Required]
    [ScriptAlias("Name")]
    [DisplayName("Name")]
    [Description("The name of the script asset.")]
    public string? ScriptName { get; set; }

    [ScriptAlias("Parameters")]
    public override IReadOnlyDictionary<string, RuntimeValue>? Parameters { get; set; }

    /// <summary>
    /// Both members return null and ignore assignments; only ScriptLanguage carries information for
    /// this operation.
    /// </summary>
    string? IScriptingOperation.Arguments
    {
        get => null;
        set { }
    }
    IReadOnlyDictionary<string, string>? IScriptingOperation.EnvironmentVariables
    {
        get => null;
        set { }
    }

    /// <summary>
    /// Each read creates a new OtterScriptLanguage instance.
    /// </summary>
    ScriptLanguageInfo IScriptingOperation.ScriptLanguage => new OtterScriptLanguage();

    protected override INestedOtterScript? CreateNestedScript(IOperationExecutionContext context)
    {
        string name = this.ScriptName!;
        // The suffix check ignores case. "deploy" is fetched as a Script raft item, while
        // "deploy.otter" or "Deploy.OTTER" is fetched as an OtterScript item under the unchanged
        // name; both branches then handle the result the same way.
        if (!name.EndsWith(".otter", StringComparison.OrdinalIgnoreCase))
        {
            var script = SDK.GetRaftItem(RaftItemType.Script, name, context);
            if (script == null)
            {
                this.LogError($"Could not find script {name}.");
                // Returning null makes the base operation end without running a script.
                return null;
            }

            return context.CreateNestedOtterScript(script.Content);
        }
        else
        {
            var script = SDK.GetRaftItem(RaftItemType.OtterScript, name, context);
            if (script == null)
            {
                this.LogError($"Could not find script {name}.");
                return null;
            }

            return context.CreateNestedOtterScript(script.Content);
        }
    }

    /// <summary>
    /// The description highlights the configured script name.
    /// </summary>
    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        return new ExtendedRichDescription(
            new RichDescription(
                "OSCall ",
                new Hilite(config[nameof(this.ScriptName)])
                )
            );
    }
}
