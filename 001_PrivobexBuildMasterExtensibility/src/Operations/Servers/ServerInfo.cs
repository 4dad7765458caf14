/*
 * Holds a server row's id and name. Equality and the hash use only Id, which lets these values
 * serve as dictionary keys and as Distinct keys for server holds in the pool code.
 */
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Extensibility.Operations.Servers
{
    public sealed class ServerInfo : System.IEquatable<ServerInfo>
    {
        public int Id { get; }
        public string Name { get; }

        public ServerInfo(Data.Tables.Servers server)
        {
            // A null row fails here, before any of its fields are read.
            if (server == null)
                throw new System.ArgumentNullException(nameof(server));

            this.Id = server.Server_Id;
            this.Name = server.Server_Name;
        }

        public bool Equals(ServerInfo other) => this.Id == other?.Id;
        public override bool Equals(object obj) => this.Equals(obj as ServerInfo);
        public override int GetHashCode() => this.Id;
    }
}
