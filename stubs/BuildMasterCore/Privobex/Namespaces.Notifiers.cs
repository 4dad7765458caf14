// Plain stand-in of the host: namespaces that notifier files import and whose host types they do not call.
namespace Privobex.BuildMaster.Web.Controls.Plans { internal static class NotifiersNamespaceMarker { } }
namespace Privobex.BuildMaster.Files { internal static class NotifiersNamespaceMarker { } }
namespace Privobex.BuildMaster.Data.StoredProcedures { internal static class NotifiersNamespaceMarker { } }
