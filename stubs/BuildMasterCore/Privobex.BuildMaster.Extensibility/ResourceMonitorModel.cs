// Plain stand-in of the host server: a resource monitor's resource as the server loads it for a check.
using Privobex.Extensibility.SecureResources;

namespace Privobex.BuildMaster.Extensibility
{
    public sealed partial class ResourceMonitorModel
    {
        /// <summary>The resource, read from its persisted object XML.</summary>
        public SecureResource Resource { get; set; }
        /// <summary>The resource's row.</summary>
        public Data.Tables.SecureResources ResourceInfo { get; set; }
    }
}
