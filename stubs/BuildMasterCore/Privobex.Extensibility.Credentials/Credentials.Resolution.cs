// Plain stand-in of the host's SDK (Privobex.Extensibility.Credentials): not the real server.
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>The scope in which credentials are looked up: an application and an environment.</summary>
    public partial interface ICredentialResolutionContext : IResourceResolutionContext
    {
        int? EnvironmentId { get; }
    }

    public sealed partial class CredentialResolutionContext : ICredentialResolutionContext
    {
        public CredentialResolutionContext(int? applicationId, int? environmentId)
        {
            this.ApplicationId = applicationId;
            this.EnvironmentId = environmentId;
        }

        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
    }
}
