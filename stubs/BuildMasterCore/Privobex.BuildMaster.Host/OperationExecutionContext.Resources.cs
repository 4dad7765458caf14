// Plain stand-in of the host server: the execution id, paths, status, secure resources and deployables of an operation run.
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;

namespace Privobex.BuildMaster.Host
{
    public sealed partial class OperationExecutionContext
    {
        /// <summary>An operation always runs in an execution: without one in context, execution 0.</summary>
        int IOperationExecutionContext.ExecutionId => this.ExecutionId ?? 0;

        public string ResolvePath(string path) => Path.Combine(this.WorkingDirectory ?? CoreConfig.BaseWorkingDirectory, path ?? string.Empty);

        public ExecutionStatus ExecutionStatus => this.Log.Status;

        public bool TryGetSecureResource(SecureResourceType type, string name, out SecureResource resource) => (resource = SecureResource.TryCreate(type, name, this)) != null;

        public DeployableInfo GetDeployable() => this.DeployableId == null ? null : this.Deployables().FirstOrDefault(d => d.DeployableId == this.DeployableId);

        public DeployableInfo GetDeployable(string name) => this.Deployables().FirstOrDefault(d => string.Equals(d.DeployableName, name, StringComparison.OrdinalIgnoreCase));

        private IEnumerable<DeployableInfo> Deployables() => DB.Releases_GetReleaseDeployables(this.ApplicationId, this.ReleaseId).Select(d => new DeployableInfo
        {
            DeployableId = d.Deployable_Id,
            DeployableName = d.Deployable_Name,
            ImportedFromApplicationId = d.Referenced_Application_Id == d.Application_Id ? null : d.Referenced_Application_Id,
            ReleaseNumber = d.Referenced_Release_Number,
        });
    }
}
