// Plain stand-in of the host: namespaces that the legacy actions import, and their small helpers.
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Agents { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Agents.OperationExecution { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Documentation { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Actions.Filters { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Agents.Filters { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Containers { internal static class NamespaceMarker { } }
namespace Privobex.Web.Controls.SimplePersistence { internal static class NamespaceMarker { } }
namespace Privobex.Web.Controls.SimpleProgress { internal static class NamespaceMarker { } }
namespace Privobex.Web.Handlers { internal static class NamespaceMarker { } }

namespace Privobex
{
    public static partial class ControlCollectionExtensions
    {
        /// <summary>Shows the control only while the check box is checked.</summary>
        public static void BindVisibility(this ControlCollection collection, CheckBox checkBox, Control control) =>
            collection.Add(new RenderJQueryDocReadyDelegator(w => w.Write("$('#{0}').change(function(){{$('#{1}').toggle(this.checked);}}).change();", checkBox.ClientID, control.ClientID)));
    }
}

namespace Privobex.Documentation
{
    public sealed partial class ApplicationHilite
    {
        public ApplicationHilite(int applicationId) : this(BuildMaster.ApplicationCache.GetApplication(applicationId)?.Application_Name ?? "#" + applicationId) { }
    }
}

namespace Privobex.Security
{
    public static partial class BuildMasterSecuredTask
    {
        public const string Builds_CreateBuild = "Builds_CreateBuild", Builds_CreateRelease = "Builds_CreateRelease", Builds_View = "Builds_View",
            Builds_PromoteBuild = "Builds_PromoteBuild", Builds_ForceBuild = "Builds_ForceBuild";
    }
}

namespace Privobex.BuildMaster.Web.Security
{
    public static partial class WebUserContext
    {
        /// <summary>Whether the signed-in user holds a privilege for the task (in the application, when given).</summary>
        public static bool CanPerformTask(string task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null) =>
            CanPerformTasks(new[] { new Privobex.Security.ScopedTask(task, applicationId) })[0];
    }
}

namespace Privobex.Agents
{
    public static partial class FileOperationsExecuter
    {

        /// <summary>Writes the text (UTF-8) to the file, replacing it.</summary>
        public static void WriteAllText(IFileOperationsExecuter fileOps, string path, string text)
        {
            using var writer = new System.IO.StreamWriter(OpenFile(fileOps, path, System.IO.FileMode.Create, System.IO.FileAccess.Write), new System.Text.UTF8Encoding(false));
            writer.Write(text);
        }
    }
}
