// Plain stand-in of the host: a namespace that a notifier file imports and whose host types it does not call.
namespace Privobex.BuildMaster.Data.StoredProcedures { internal static class NotifiersNamespaceMarker { } }
