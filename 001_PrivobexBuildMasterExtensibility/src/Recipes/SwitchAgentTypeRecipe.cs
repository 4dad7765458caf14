/*
 * Converts server agents between the SOAP and TCP agent types. The editor loads the servers that
 * have an agent configuration and wraps each one in a ServerInfo, which deserializes the
 * configuration to decide whether it can become "soap" or "tcp". Only servers whose target matches
 * the drop-down choice are listed, each with a checkbox. CreateFromForm turns the choice into
 * ToType and the checked servers into ServerIds. Execute then reads each server again, builds an
 * agent of the other type carrying over host, port, security token and SSL/HTTPS setting, and
 * saves it back as the server's agent configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Recipes;
using Privobex.Serialization;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    [RecipeProperties(
        "Change Agent Types (TCP-SOAP)",
        "Changes a SOAP-based agent to TCP-based agent, and vice-versa.",
        RecipeScopes.Global)]
    [CustomEditor(typeof(SwitchAgentTypeRecipeEditor))]
    public sealed class SwitchAgentTypeRecipe : RecipeBase
    {
        public Type ToType { get; set; }
        public int[] ServerIds { get; set; }

        public override string RedirectUrl
        {
            get { return "/administration/environments/servers"; }
        }

        public override void Execute()
        {
            // Both ToType and ServerIds must be set; a missing one throws before any server is
            // touched.
            if(this.ToType == null)
                throw new InvalidOperationException("A type to convert the agent to is required.");

            if(this.ServerIds == null)
                throw new InvalidOperationException("An array of server IDs is required.");

            foreach (int serverId in this.ServerIds)
            {
                // IDs with no matching server are skipped without error.
                Servers server = StoredProcs.Environments_GetServer(serverId, 0).Execute().Servers.FirstOrDefault();

                if (server != null)
                {
                    var source = Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);

                    BuildMasterAgent target;

                    // The cast below assumes the stored agent is a SoapAgent; any other type makes
                    // it throw InvalidCastException and stops the loop. AgentSecurityToken maps to
                    // SecurityToken and UseHttps to UseSsl.
                    if (this.ToType == typeof(Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent))
                    {
                        var sourceSoap = (Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent)source;

                        target = new Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent
                        {
                            HostName = sourceSoap.HostName,
                            PortNumber = sourceSoap.PortNumber,
                            SecurityToken = sourceSoap.AgentSecurityToken,
                            UseSsl = sourceSoap.UseHttps
                        };
                    }
                    else if (this.ToType == typeof(Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent))
                    {
                        // Mirror of the branch above: the stored agent must be a TcpAgent, and its
                        // fields are mapped back to the SOAP names.
                        var sourceTcp = (Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent)source;

                        target = new Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent()
                        {
                            HostName = sourceTcp.HostName,
                            PortNumber = sourceTcp.PortNumber,
                            AgentSecurityToken = sourceTcp.SecurityToken,
                            UseHttps = sourceTcp.UseSsl
                        };
                    }
                    else
                        throw new NotSupportedException(string.Format("Agent conversion from {0} type to {1} type is not supported.", source.GetType().Name, this.ToType.Name));

                    // Rewrites the server with its existing ID, name, type code and active
                    // indicator, so only the agent configuration changes. The last three arguments
                    // are passed as null.
                    StoredProcs.Environments_CreateOrUpdateServer(
                        server.Server_Id,
                        server.Server_Name,
                        server.ServerType_Code,
                        Persistence.SerializeToPersistedObjectXml(target),
                        server.Active_Indicator,
                        null,
                        null,
                        null
                    ).ExecuteNonQuery();
                }
            }
        }
    }

    internal sealed class SwitchAgentTypeRecipeEditor : RecipeEditorBase
    {
        public SwitchAgentTypeRecipeEditor()
        {
            // Rows are added on Load rather than in CreateChildControls, so they follow the
            // drop-down selection restored after a postback.
            this.Load += new EventHandler(SwitchAgentTypeRecipeEditor_Load);
        }

        private void SwitchAgentTypeRecipeEditor_Load(object sender, EventArgs e)
        {
            // Builds the drop-down, server list and table first, then adds one row per server
            // whose TargetConversionType equals the selected value, sorted by name. For example, a
            // server holding a TcpAgent has the target "soap" and appears only when "From TCP to
            // SOAP Agent" is chosen.
            EnsureChildControls();

            // setup the table rows
            foreach (var server in servers.Where(s => s.TargetConversionType == this.ddlToAgentType.SelectedValue).OrderBy(s => s.Server.Server_Name))
                this.tblAgents.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(server.CheckBox) { Width = 40 },
                        server.Server.Server_Name
                    )
                );
        }

        /// <summary>
        /// Holds every server that can be converted in either direction. It is filled in
        /// CreateChildControls, and CreateFromForm reads the checkboxes from it.
        /// </summary>
        List<ServerInfo> servers;
        DropDownList ddlToAgentType;

        private StyledTable tblAgents;

        public override string ExecuteRecipeButtonText
        {
            get { return "Convert Agents"; }
        }

        /// <summary>
        /// Pairs a server with its selection checkbox and the agent type it can be converted to.
        /// </summary>
        private sealed class ServerInfo
        {
            public ServerInfo(Servers server)
            {
                this.Server = server;

                // A configuration that fails to deserialize is ignored. TargetConversionType then
                // stays null, so the server is dropped from the list.
                try
                {
                    var agent = Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);

                    if (agent is Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent)
                        this.TargetConversionType = "soap";
                    else if (agent is Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent)
                        this.TargetConversionType = "tcp";
                }
                catch
                {
                }

                // Only convertible servers get a checkbox. The server with ID 1 gets a disabled
                // one, so it cannot be selected.
                if (!string.IsNullOrEmpty(this.TargetConversionType))
                    this.CheckBox = new CheckBox()
                    {
                        Enabled = !(server.Server_Id == 1)
                    };
            }

            public Servers Server { get; private set; }
            public CheckBox CheckBox { get; private set; }
            public string TargetConversionType { get; private set; }
        }

        public override RecipeBase CreateFromForm()
        {
            // Any drop-down value other than "tcp" maps to SoapAgent. ServerIds is built from
            // every checked box in servers.
            return new SwitchAgentTypeRecipe()
            {
                ToType = ddlToAgentType.SelectedValue == "tcp" ? typeof(Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent) : typeof(Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent),
                ServerIds = (from server in servers where server.CheckBox.Checked select server.Server.Server_Id).ToArray()
            };
        }

        protected override void CreateChildControls()
        {
            // AutoPostBack makes a change of direction post back at once, so Load rebuilds the
            // rows for the new choice.
            this.ddlToAgentType = new DropDownList
            {
                AutoPostBack = true,
                Items =
                    {
                        new ListItem("From SOAP to TCP Agent", "tcp"),
                        new ListItem("From TCP to SOAP Agent", "soap"),
                    }
            };

            // Servers with an empty configuration are skipped before deserialization, and those
            // that hold neither agent type are removed afterwards.
            servers = StoredProcs.Environments_GetServers(YN.Yes)
                .Execute()
                .Where(s => !string.IsNullOrEmpty(s.Agent_Configuration))
                .Select(s => new ServerInfo(s))
                .Where(s => !string.IsNullOrEmpty(s.TargetConversionType))
                .ToList();

            // The table starts with only its header row, and the direction drop-down sits in a
            // header cell.
            this.tblAgents = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Agents") { Width = 40 },
                    new StyledTableHeaderCell(
                        new Span("Agent Conversion Types:"),
                        ddlToAgentType
                    )
                )
            );

            this.Controls.Add(
                this.tblAgents
            );
        }
    }
}
