// Plain stand-in of the host: namespaces that the legacy database and configuration actions import, and their small helpers.
using System.IO;
using Newtonsoft.Json;
namespace Privobex.BuildMaster.Data.Models { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Actions.Deployment { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Configurations { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Configurations.Shared { internal static class NamespaceMarker { } }
namespace Privobex.Data.Tables { internal static class NamespaceMarker { } }
namespace Privobex.Web.Controls.Html { internal static class NamespaceMarker { } }


namespace Privobex
{
    public static partial class Util
    {
        /// <summary>Null when the value is <paramref name="nullValue"/>.</summary>
        public static int? NullIf(int value, int nullValue) => value == nullValue ? null : value;

        public static partial class Bool
        {
            /// <summary>The text as a bool; false when it is none.</summary>
            public static bool ParseF(string s) => bool.TryParse(s, out bool b) && b;
        }
    }

    public static partial class AH
    {
        public static int? NullIf(this int value, int nullValue) => value == nullValue ? null : value;
    }
}

namespace Privobex.Agents
{
    public static partial class FileOperationsExecuter
    {
        public static string ReadAllText(this IFileOperationsExecuter fileOps, string path)
        {
            using var reader = new StreamReader(fileOps.OpenFile(path, FileMode.Open, FileAccess.Read));
            return reader.ReadToEnd();
        }
    }
}

namespace Privobex.Web.ClientResources
{
}

namespace Privobex.Web.Extensions
{
    /// <summary>The scripts of the host's editor controls.</summary>
    public static partial class ControlResources
    {
        public static readonly Privobex.Web.ClientResources.JavascriptResource DbProviderTypePicker = new("/Resources/Controls/DbProviderTypePicker.js");
    }

    /// <summary>The icon of an extension's components.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionIconAttribute : Attribute
    {
        public ExtensionIconAttribute(string url) => this.Url = url;
        public string Url { get; }
    }
}

namespace Privobex.Security
{
    public static partial class BuildMasterSecuredTask
    {
        public const string ConfigurationFiles_DeployConfigurationFiles = "ConfigurationFiles_DeployConfigurationFiles";
    }
}
