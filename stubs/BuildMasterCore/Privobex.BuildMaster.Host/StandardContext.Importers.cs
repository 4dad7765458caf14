// Plain stand-in of the host server: the context is also the build that a build importer imports into.
using Privobex.BuildMaster.Extensibility.BuildImporters;

namespace Privobex.BuildMaster.Host
{
    public partial class StandardContext : IBuildImporterContext
    {
    }
}
