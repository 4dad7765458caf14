// Plain stand-in of the host's SDK for script languages (Privobex.Extensibility.ScriptLanguages): not the real server.
using System.Text.RegularExpressions;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.ScriptLanguages
{
    [Flags]
    public enum ScriptParameterUsage { None = 0, Supported = 1, Required = 2, Out = 4 }

    /// <summary>A script language: its names, the operation that calls its scripts, and how script headers are read.</summary>
    public abstract partial class ScriptLanguageInfo
    {
        public abstract string LanguageName { get; }
        public abstract string FileExtension { get; }
        public abstract string SyntaxName { get; }
        public abstract Type CallOperationType { get; }
        public abstract ScriptParameterUsage ParameterUsage { get; }
        public abstract FileResource Icon { get; }
        protected abstract ScriptInfo ParseScriptInfo(RaftItem2 script);
    }

    /// <summary>What a script's headers declare (or the error that reading them gave).</summary>
    public sealed partial class ScriptInfo
    {
        public ScriptInfo(IEnumerable<ScriptParameterInfo> parameters, string description, IEnumerable<string> warnings)
        {
            this.Parameters = parameters.ToList();
            this.Description = description;
            this.Warnings = warnings.ToList();
        }

        public ScriptInfo(Exception error) : this(Enumerable.Empty<ScriptParameterInfo>(), null, new[] { error.Message }) => this.Error = error;

        public IReadOnlyList<ScriptParameterInfo> Parameters { get; }
        public string Description { get; }
        public IReadOnlyList<string> Warnings { get; }
        public Exception Error { get; }
    }

    /// <summary>A script parameter, declared as "[out] $Name[?] [= default]": out for a value the script gives back, ? for
    /// an optional one.</summary>
    public sealed partial class ScriptParameterInfo
    {
        private static readonly Regex Declaration = new(@"^(?:(out)\s+)?\$?([A-Za-z_][\w-]*)(\?)?\s*(?:=\s*(.*))?$", RegexOptions.IgnoreCase);

        public string Name { get; private set; }
        public ScriptParameterUsage Usage { get; private set; }
        public string DefaultValue { get; private set; }
        public bool Optional { get; private set; }

        public static ScriptParameterInfo Parse(string text)
        {
            var m = Declaration.Match(text.Trim());
            if (!m.Success)
                throw new FormatException("Invalid parameter declaration: " + text);
            return new ScriptParameterInfo
            {
                Usage = m.Groups[1].Success ? ScriptParameterUsage.Out : ScriptParameterUsage.None,
                Name = m.Groups[2].Value,
                Optional = m.Groups[3].Success,
                DefaultValue = m.Groups[4].Success ? m.Groups[4].Value.Trim() : null,
            };
        }
    }

    /// <summary>An operation that runs a script of a script language.</summary>
    public partial interface IScriptingOperation
    {
        string Arguments { get; set; }
        IReadOnlyDictionary<string, string> EnvironmentVariables { get; set; }
        ScriptLanguageInfo ScriptLanguage { get; }
    }
}

namespace Privobex.Extensibility
{
    /// <summary>A file (icon ...) that a component offers.</summary>
    public abstract partial class FileResource
    {
        public abstract string ContentType { get; }
    }
}

namespace Privobex.Extensions.Scripting
{
    /// <summary>A resource embedded in the extension's assembly, by file name.</summary>
    public sealed partial class AhEmbeddedFileResourceShim : Privobex.Extensibility.FileResource
    {
        public AhEmbeddedFileResourceShim(string fileName, string contentType)
        {
            this.FileName = fileName;
            this.ContentType = contentType;
        }

        public string FileName { get; }
        public override string ContentType { get; }
    }
}
