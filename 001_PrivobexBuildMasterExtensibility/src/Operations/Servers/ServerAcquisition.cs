/*
 * Records which execution took a server and under which token. Two records are equal when they
 * name the same server id, so the token and the execution id play no part in equality or hashing.
 */
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Extensibility.Operations.Servers
{
    public sealed class ServerAcquisition : System.IEquatable<ServerAcquisition>
    {
        public ServerAcquisition(Data.Tables.Servers server, int executionId, string token)
        {
            this.Server = new ServerInfo(server);
            this.ExecutionId = executionId;
            this.Token = token;
        }

        public string Token { get; }
        public int ExecutionId { get; }
        public ServerInfo Server { get; }

        /// <summary>
        /// A null other yields a null id, which never equals an int, so the result is false.
        /// </summary>
        public bool Equals(ServerAcquisition other) => this.Server.Id == other?.Server.Id;
        public override bool Equals(object obj) => this.Equals(obj as ServerAcquisition);
        public override int GetHashCode() => this.Server.Id;
    }
}
