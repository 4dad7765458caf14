// Plain stand-in of the host's SDK (Privobex.Extensibility): the attributes and suggestion interfaces of component
// properties. Not the real server.
namespace Privobex.Extensibility
{
    /// <summary>A property that a script must set.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class RequiredAttribute : Attribute
    {
    }

    public enum FieldEditMode { Multiline, ServerDirectoryPath }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class FieldEditModeAttribute : Attribute
    {
        public FieldEditModeAttribute(FieldEditMode mode) => this.Mode = mode;
        public FieldEditMode Mode { get; }
    }
}
