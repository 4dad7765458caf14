// Plain stand-in of the host's SDK (Privobex.Extensibility.SecureResources): not the real server.
namespace Privobex.Extensibility.SecureResources
{
    /// <summary>The scope in which resources and credentials are looked up.</summary>
    public partial interface IResourceResolutionContext
    {
        int? ApplicationId { get; }
    }
}
