/*
 * Lists the names of the servers in a named server group. The group is found among all servers by
 * case-insensitive name and must have the group server type. Both queries share one database
 * context, which is disposed on return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;
using Privobex.Web;
using Tables = Privobex.BuildMaster.Data.Tables;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Server
{
    [Undisclosed]
    [ScriptAlias("ServersInGroup")]
    [Description("list of all of the servers in the specified group")]
    [Tag("servers")]
    public sealed class ServersInGroupVariableFunction : VectorVariableFunction
    {
        [DisplayName("serverGroup")]
        [Description("The name of the server group.")]
        [VariableFunctionParameter(0)]
        public string ServerGroup { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            using (var db = new DB.Context())
            {
                var servers = db.Servers_GetServers();

                var group = servers.FirstOrDefault(s => string.Equals(s.Server_Name, this.ServerGroup, StringComparison.OrdinalIgnoreCase));
                // An unknown name makes group null, so this comparison is also unequal. The same
                // exception therefore covers both a missing group and a name that belongs to an
                // ordinary server.
                if (group?.ServerType_Code != Domains.ServerTypeCodes.Group)
                    throw new ArgumentException($"Could not find server group named \"{this.ServerGroup}\".");

                // ToList runs the lazy projection while the context is still open, before the
                // using block disposes it.
                return db.Servers_GetServersInGroup(group.Server_Id).Select(s => s.Server_Name).ToList();
            }
        }
    }
}
