// Plain stand-in of the host's serialization (Privobex.Serialization): the mark of types the slim serializer writes.
namespace Privobex.Serialization
{
    public sealed partial class SlimSerializableAttribute : Attribute
    {
    }
}
