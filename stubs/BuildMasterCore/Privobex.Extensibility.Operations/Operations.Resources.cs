// Plain stand-in of the host's SDK (Privobex.Extensibility.Operations): what an operation asks its context for besides
// the basics: paths, the execution's status so far, secure resources and the deployables of the release.
namespace Privobex.Extensibility.Operations
{
    using Privobex.ExecutionEngine;
    using Privobex.Extensibility.SecureResources;

    public partial interface IOperationExecutionContext
    {
        /// <summary>The path relative to the working directory (the working directory itself when empty).</summary>
        string ResolvePath(string path);
        /// <summary>The worst status the execution has had so far.</summary>
        ExecutionStatus ExecutionStatus { get; }
        bool TryGetSecureResource(SecureResourceType type, string name, out SecureResource resource);
        /// <summary>The deployable in context, as the release includes it; null without one.</summary>
        DeployableInfo GetDeployable();
        /// <summary>A deployable of the release in context by name; null when the release does not include it.</summary>
        DeployableInfo GetDeployable(string name);
    }

    public sealed partial class DeployableInfo
    {
        public int DeployableId { get; set; }
        public string DeployableName { get; set; }
        /// <summary>For a deployable imported from another application: that application and its release.</summary>
        public int? ImportedFromApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        public bool? IsImported => this.ImportedFromApplicationId != null;
    }
}
