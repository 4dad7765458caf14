// Plain stand-in of the host server: the release number of a legacy action's context as a number (the change scripts
// of releases up to it run).
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public partial interface IActionExecutionContext
    {
        long NumericReleaseNumber { get; }
    }
}

namespace Privobex.BuildMaster.Host
{
    public sealed partial class ActionExecutionContext
    {
        public long NumericReleaseNumber => DB.NumericReleaseNumber(this.ReleaseNumber);
    }
}
