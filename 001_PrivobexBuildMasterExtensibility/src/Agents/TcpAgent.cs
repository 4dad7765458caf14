using System;
using System.ComponentModel;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// The agent service on a remote server, reached over TCP with an encryption key; it replaces
    /// a legacy agent (see UpgradeLegacyAgentExecution).
    /// </summary>
    [DisplayName("TCP Agent")]
    [Description("The agent service on a remote server, reached over TCP with an encryption key.")]
    public sealed class TcpAgent : BuildMasterAgent, IHostedAgent
    {
        private TcpAgentConnection connection;

        [Persistent]
        public string HostName { get; set; }
        [Persistent]
        public int Port { get; set; }
        [Persistent]
        public byte[] EncryptionKey { get; set; }
        /// <summary>
        /// The legacy agent this one replaced, as persisted object XML.
        /// </summary>
        [Persistent]
        public string LegacyConfiguration { get; set; }

        public AgentEndpoint GetEndpoint() => new AgentEndpoint(this.HostName, this.Port, this.EncryptionKey);
        public override RichDescription GetDescription() => new RichDescription(this.GetEndpoint().ToString());

        /// <summary>
        /// The connection itself is handed out as the AgentConnection service.
        /// </summary>
        protected override object GetAgentServiceInternal(Type serviceType)
        {
            this.connection ??= new TcpAgentConnection(new PrivobexAgentClient(this.GetEndpoint()), false, null, null);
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
