// Plain stand-in of the host's web library (Privobex.Web): suggestions given as fixed values, the order of a field in
// its editor, and the file path editor of an argument.
namespace Privobex.Web
{
    public sealed partial class SuggestableValueAttribute
    {
        public SuggestableValueAttribute(params string[] values) => this.Values = values;
        public string[] Values { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class DisplayIndexAttribute : Attribute
    {
        public DisplayIndexAttribute(int index) => this.Index = index;
        public int Index { get; }
    }
}

namespace Privobex.Web.Plans.ArgumentEditors
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class FilePathEditorAttribute : Attribute
    {
    }
}

namespace Privobex.Extensibility.IssueSources { internal static class NamespaceMarker { } }
