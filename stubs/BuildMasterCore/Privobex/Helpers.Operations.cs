// Plain stand-in of the host's helper library (Privobex) and of the editor contexts that suggestion providers read: the
// members operations call. Not the real server.
namespace Privobex
{
    public static partial class AH
    {
        /// <summary>The values joined, or empty when any of them is null or empty.</summary>
        public static string ConcatNE(params string[] values) => values.Any(string.IsNullOrEmpty) ? string.Empty : string.Concat(values);
    }
}

namespace Privobex.Web.Plans
{
    public partial interface IOperationEditorContext
    {
        int? ProjectId { get; }
    }
}

namespace Privobex.BuildMaster.Web.Controls.Plans { internal static class NamespaceMarker { } }
