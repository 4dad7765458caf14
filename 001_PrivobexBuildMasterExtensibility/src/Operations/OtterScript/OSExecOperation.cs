/*
 * Runs OtterScript supplied as literal text through the inherited nested-script flow, and shortens
 * that text for its one-line description.
 */
using System.ComponentModel;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine;
using Privobex.Diagnostics;
using Privobex.Documentation;

#nullable enable

namespace Privobex.BuildMaster.Extensibility.Operations.OtterScript;

[DisplayName("OSExec")]
[ScriptAlias("OSExec")]
[Description("Executes an OtterScript string.")]
[DefaultProperty(nameof(ScriptText))]
public sealed class OSExecOperation : InvokeOtterScriptOperationBase
{
    [Required]
    [ScriptAlias("ScriptText")]
    [DisplayName("Script text")]
    public string? ScriptText { get; set; }

    protected override INestedOtterScript? CreateNestedScript(IOperationExecutionContext context)
    {
        // Empty or whitespace-only text logs a warning and returns null, so the base ends without
        // running anything and without an error.
        if (string.IsNullOrWhiteSpace(this.ScriptText))
        {
            this.LogWarning("Script is empty; nothing to do.");
            return null;
        }

        return context.CreateNestedOtterScript(this.ScriptText);
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        var text = config[nameof(this.ScriptText)].ToString();
        // Text of up to 25 characters is shown whole. Longer text is cut to its first 20
        // characters plus "...", so a 30-character script shows 20 characters and the ellipsis.
        if (text?.Length > 25)
            text = text[..20] + "...";

        return new ExtendedRichDescription(
            new RichDescription(
                $"OSExec",
                new Hilite(text)
            )
        );
    }
}
