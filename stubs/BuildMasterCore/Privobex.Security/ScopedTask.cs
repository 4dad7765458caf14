// Plain stand-in of the host's security model (Privobex.Security): a secured task, optionally scoped to an application.
namespace Privobex.Security
{
    /// <summary>Names of the secured tasks that privileges grant.</summary>
    public static partial class BuildMasterSecuredTask
    {
        public const string ManageDeployments_ModifyDeploymentSettings = "ManageDeployments_ModifyDeploymentSettings";
    }

    public sealed partial class ScopedTask
    {
        public ScopedTask(string task, int? applicationId = null)
        {
            this.Task = task;
            this.ApplicationId = applicationId;
        }

        public string Task { get; }
        public int? ApplicationId { get; }
    }
}
