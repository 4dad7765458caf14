// The short host program (bmhost): scripts, read by a script language as the server reads a script's headers.
using System.IO;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>script LANGUAGE FILE: prints the language (names, the operation that calls its scripts, its icon) and what
    /// the script's headers declare: description, parameters, warnings or the error that reading them gave.</summary>
    private static int Script(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length < 2)
            throw new ArgumentException("usage: script LANGUAGE FILE");
        CreateContext(options);
        var language = (ScriptLanguageInfo)Activator.CreateInstance(FindComponent<ScriptLanguageInfo>(args[0]));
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
}
