// Plain stand-in of the host's SDK for script languages: what the server calls to read a script's headers, and the
// content of a component's file resource (an embedded resource of a loaded assembly, by file name).
using System.IO;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.ScriptLanguages
{
    public abstract partial class ScriptLanguageInfo
    {
        public ScriptInfo GetScriptInfo(RaftItem2 script) => this.ParseScriptInfo(script);
    }
}

namespace Privobex.Extensibility
{
    public abstract partial class FileResource
    {
        public abstract Stream OpenRead();
    }
}

namespace Privobex.Extensions.Scripting
{
    public sealed partial class AhEmbeddedFileResourceShim
    {
        public override Stream OpenRead() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => a.GetManifestResourceNames().Where(n => n == this.FileName || n.EndsWith("." + this.FileName)).Select(a.GetManifestResourceStream))
            .FirstOrDefault() ?? throw new FileNotFoundException("No embedded resource " + this.FileName);
    }
}
