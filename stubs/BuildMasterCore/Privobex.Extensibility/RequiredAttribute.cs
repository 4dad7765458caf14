// Plain stand-in of the host's SDK (Privobex.Extensibility): the mark of a property that must be given a value.
namespace Privobex.Extensibility
{
    public sealed partial class RequiredAttribute : Attribute
    {
    }
}
