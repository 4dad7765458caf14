using System;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.PowerShell
{
    /// <summary>
    /// A Windows server reached through PowerShell remoting (WinRM).
    /// </summary>
    [DisplayName("PowerShell Agent")]
    [Description("A Windows server reached through PowerShell remoting (WinRM).")]
    public sealed class PowerShellAgent : BuildMasterAgent
    {
        private PowerShellAgentConnection connection;

        [Persistent]
        public string ServerName { get; set; }
        /// <summary>
        /// The WSMan endpoint, when the default one of ServerName does not serve.
        /// </summary>
        [Persistent]
        public string WSManUrl { get; set; }
        /// <summary>
        /// The name of a UsernamePassword credential.
        /// </summary>
        [Persistent]
        public string CredentialName { get; set; }
        [Persistent]
        public string TempPath { get; set; }

        public ResourceCredentials GetCredentials() => string.IsNullOrEmpty(this.CredentialName) ? null : ResourceCredentials.TryCreate("UsernamePassword", this.CredentialName, null, null, true);
        public override RichDescription GetDescription() => new RichDescription(AH.CoalesceString(this.WSManUrl, this.ServerName));

        /// <summary>
        /// The connection itself is handed out as the AgentConnection service.
        /// </summary>
        protected override object GetAgentServiceInternal(Type serviceType)
        {
            this.connection ??= new PowerShellAgentConnection(this);
            return serviceType == typeof(AgentConnection) ? this.connection : this.connection.TryGetServiceAsync(serviceType).GetAwaiter().GetResult();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.connection?.Dispose();
            base.Dispose(disposing);
        }
    }
}
