// Plain stand-in of the host's SDK (Privobex.Extensibility.SecureResources): not the real server.
namespace Privobex.Extensibility.SecureResources
{
    /// <summary>A resource (a CI project ...) configured on the server; saved as persisted object XML.</summary>
    public abstract partial class SecureResource
    {
    }
}
