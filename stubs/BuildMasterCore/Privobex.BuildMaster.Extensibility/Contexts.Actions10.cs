// Plain stand-in of the host's BuildMaster SDK (contexts): a legacy action's context always has its application, and a
// legacy context made from another one.
namespace Privobex.BuildMaster.Extensibility
{
    public sealed partial class SimpleBuildMasterContext
    {
        public SimpleBuildMasterContext(IGenericBuildMasterContext context)
        {
            this.ApplicationId = context.ApplicationId;
            this.ReleaseNumber = context.ReleaseNumber;
            this.BuildNumber = context.BuildNumber;
            this.EnvironmentId = context.EnvironmentId;
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public partial interface IAgentBasedActionExecutionContext
    {
        /// <summary>The application of the execution.</summary>
        new int ApplicationId { get; }
    }
}

namespace Privobex.BuildMaster.Host
{
    using Privobex.BuildMaster.Extensibility.Actions;

    public partial class StandardContext
    {
        int IAgentBasedActionExecutionContext.ApplicationId => this.ApplicationId.GetValueOrDefault();
    }
}
