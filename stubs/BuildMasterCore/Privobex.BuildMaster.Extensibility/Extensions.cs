// Plain stand-in of the host's SDK (Privobex.BuildMaster.Extensibility): component editors and the loaded extensions. Not the real server.
using System.IO;
using System.Reflection;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>The editor control of a component (or of an operation's argument).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed partial class CustomEditorAttribute : Attribute
    {
        public CustomEditorAttribute(Type editorType) => this.EditorType = editorType;
        public Type EditorType { get; }
    }

    /// <summary>A component of an extension, saved by its persistent properties.</summary>
    public partial interface IExtensible
    {
    }

    /// <summary>The extensions the server loaded: assemblies that build on the host, from the extensions folder.</summary>
    public static partial class ExtensionsManager
    {
        /// <summary>The folder of the extensions: by default the folder of the plug-in, as the host program loads it.</summary>
        public static string ExtensionsPath { get; set; } = Path.GetDirectoryName(typeof(ExtensionsManager).Assembly.Location);

        public static IEnumerable<Extension> GetExtensions() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && a != typeof(ExtensionsManager).Assembly && a.GetReferencedAssemblies().Any(r => r.Name == typeof(ExtensionsManager).Assembly.GetName().Name))
            .Where(a => string.Equals(Path.GetDirectoryName(a.Location), Path.GetFullPath(ExtensionsPath), StringComparison.OrdinalIgnoreCase))
            .Select(a => new Extension { Path = a.Location, Assembly = a });

        public sealed partial class Extension
        {
            public string Path { get; set; }
            public Assembly Assembly { get; set; }
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.RemoteJobs { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Web.Controls { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Web.Controls.Extensions { internal static class NamespaceMarker { } }

namespace Privobex.BuildMaster.Configuration
{
    /// <summary>More of the server's settings.</summary>
    public static partial class CoreExConfig
    {
        public static bool DisableAgentCommandQueue { get; set; }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static partial class ServerStatus
    {
        public const string Ready = "Ready", Outdated = "Outdated", Locked = "Locked", Error = "Error";
    }
}

namespace Privobex.BuildMaster.Web
{
    /// <summary>Exceptions carried across to another process: type name and message kept, as an exception that always serializes.</summary>
    public static partial class SoapExceptionWrapper
    {
        public static Exception WrapException(Exception ex) => new Exception(ex.GetType().FullName + ": " + ex.Message);
        public static Exception UnwrapException(Exception ex) => ex;
    }
}
