// Plain stand-in of the host server: the context also scopes resource lookups (to its application).
using Privobex.Extensibility.SecureResources;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardContext : IResourceResolutionContext
    {
    }
}
