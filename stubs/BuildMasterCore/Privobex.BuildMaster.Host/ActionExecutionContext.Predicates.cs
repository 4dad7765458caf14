// Plain stand-in of the host server: the release of a legacy action's context as a number that orders releases (its
// sequence in the application), as predicates compare it.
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
        public long NumericReleaseNumber => DB.Releases_GetReleaseSlim(this.ApplicationId, this.ReleaseNumber)?.Release_Sequence ?? 0;
    }
}
