// Plain stand-in of the host: namespaces that the plug-in's files import and whose host types no area in the build calls yet.
namespace Privobex.BuildMaster.Web { internal static class NamespaceMarker { } }
namespace Privobex.Diagnostics { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.ExecutionEngine { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Providers { internal static class NamespaceMarker { } }
namespace Privobex.BuildMaster.Extensibility.Providers.Application { internal static class NamespaceMarker { } }
