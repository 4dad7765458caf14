// The short host program (bmhost): scripts, read by a script language as the server reads a script's headers.
using System.IO;
using Privobex.BuildMaster.Extensibility.Scripting;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>script LANGUAGE FILE: prints the language (names, the operation that calls its scripts, its icon) and what
    /// the script's headers declare: description, parameters, warnings or the error that reading them gave.
    /// script TYPE FILE [Name=Value ...]: runs the script's text through a script type on the agent of --server (this
    /// machine without it) with the arguments, in --workdir (temp files in its TMP); prints its log and its exit.</summary>
    private static int Script(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length < 2)
            throw new ArgumentException("usage: script LANGUAGE|TYPE FILE [Name=Value ...]");
        var context = CreateContext(options);
        var component = Activator.CreateInstance(FindComponent<object>(args[0]));
        if (component is ScriptTypeBase scriptType)
            return RunScript(scriptType, context, File.ReadAllText(args[1]), Pairs(args.Skip(2)), output);
        var language = component as ScriptLanguageInfo ?? throw new ArgumentException(args[0] + " is not a script language or script type.");
        using (var icon = language.Icon.OpenRead())
            output.WriteLine($"{language.LanguageName} ({language.FileExtension}, syntax {language.SyntaxName}): called by {language.CallOperationType.Name}; parameters {language.ParameterUsage}; icon {language.Icon.ContentType}, {icon.Length} bytes");
        var info = language.GetScriptInfo(new RaftItem2 { RaftItemType_Name = RaftItemType.Script.ToString(), RaftItem_Name = Path.GetFileName(args[1]), Content_Text = File.ReadAllText(args[1]) });
        if (info.Description != null)
            output.WriteLine("Description: " + info.Description);
        foreach (var p in info.Parameters)
            output.WriteLine($"Parameter: {(p.Usage == ScriptParameterUsage.Out ? "out " : string.Empty)}${p.Name}{(p.Optional ? "?" : string.Empty)}{(p.DefaultValue != null ? " = " + p.DefaultValue : string.Empty)}");
        foreach (var w in info.Warnings)
            output.WriteLine((info.Error != null ? "Error: " : "Warning: ") + w);
        return info.Error != null ? 1 : 0;
    }

    private static int RunScript(ScriptTypeBase scriptType, BuildMaster.Host.StandardContext context, string text, IDictionary<string, string> arguments, TextWriter output)
    {
        var completed = new TaskCompletionSource<ScriptCompletedEventArgs>();
        var script = scriptType.ExecuteScript(new ScriptExecutionContext
        {
            Agent = context.Agent,
            ScriptText = text,
            Arguments = arguments,
            WorkingDirectory = context.BaseWorkingDirectory ?? Environment.CurrentDirectory,
            TempDirectory = context.TempDirectory ?? Path.GetTempPath(),
        });
        script.LogReceived += (s, e) => { lock (output) output.WriteLine(e.LogLevel + ": " + e.Message); };
        script.Completed += (s, e) => completed.TrySetResult(e);
        script.Start();
        var result = completed.Task.GetAwaiter().GetResult();
        output.WriteLine($"Exit: {result.ExitCode} ({(result.Success ? "success" : "failure")})");
        return result.Success ? 0 : 1;
    }
}
