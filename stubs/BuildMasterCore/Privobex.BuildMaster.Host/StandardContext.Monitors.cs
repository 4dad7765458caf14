// Plain stand-in of the host server: the context is also what repository monitors are checked in.
using Privobex.Extensibility.RepositoryMonitors;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardContext : IRepositoryMonitorContext
    {
    }
}
