/*
 * Emails when a BuildMaster agent reports a server error. EventOccured gathers two data sets: the
 * server record from the database, and a one-row in-memory table holding the agent's endpoint URL.
 * It stores both together in context.Data. The subject and text body read only the server record
 * from the first data set, while the HTML body passes the whole DataContext to the
 * ServerErrorTemplate.html template so both data sets reach it.
 */
using System.Data;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Templating;
using Privobex.BuildMaster.Web;
using Privobex.Data;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    [NotifierProperties("Server Error", "Sends an email when there is an error with a BuildMaster agent.")]
    [CustomEditor(typeof(ServerErrorNotifierEditor))]
    public sealed class ServerErrorNotifier : EmailNotifierBase
    {
        public override EventType[] Events
        {
            get { return new[] { EventTypes.Server_Error }; }
        }

        public ServerErrorNotifier()
        {
        }

        public override void EventOccured(NotificationContext context)
        {
            var serverId = (int)context.GetDetail(EventTypes.Server_Error.EventDetails.Server_Id);

            // Builds a data set named "Ex" with an "Agent" table of exactly one row, filled from
            // the live agent rather than the database.
            var ctx = new DataSet("Ex");
            var agentTable = new DataTable("Agent");
            ctx.Tables.Add(agentTable);
            agentTable.Columns.Add("Url", typeof(string));
            agentTable.Rows.Add(agentTable.NewRow());

            // The agent is disposed as soon as its endpoint has been read.
            using (var agent = Util.Agents.CreateAgentFromId(serverId))
            {
                agentTable.Rows[0]["Url"] = agent.GetAgentDescription().EndPoint;
            }

            var data = StoredProcs.Environments_GetServer(serverId, 0)
                .ExecuteDataSet("Servers");
            data.DataSetName = "Server";

            // The server data set is passed first, and the subject and body builders rely on that
            // order when they read DataSets[0].
            context.Data = new DataContext(data, ctx);

            base.EventOccured(context);
        }

        public override string ToString()
        {
            return string.Format("Notify {0} when there is an error with a BuildMaster agent.", this.EmailAddresses);
        }

        protected override void BuildSubject(NotificationContext context, TextWriter writer)
        {
            // Uses the first strongly typed Servers row, and First throws if the server record is
            // missing.
            var server = ((DataContext)context.Data).DataSets[0].Tables[0].AsStrongTyped<Servers>().First();
            writer.Write("Error with BuildMaster agent {0}: {1}", server.Server_Id, server.Server_Name);
        }
        protected override void BuildTextBody(NotificationContext context, TextWriter writer)
        {
            var server = ((DataContext)context.Data).DataSets[0].Tables[0].AsStrongTyped<Servers>().First();

            // The name comes first in this message and the id second, the reverse of the subject
            // line.
            writer.WriteLine("The BuildMaster service can not access the {0} agent ({1}). This can happen for a number of reasons, please verify the following:", server.Server_Name, server.Server_Id);
            writer.WriteLine();
            writer.WriteLine(" - The agent URL points to the correct server and port");
            writer.WriteLine(" - For the stand-alone agent, the remote agent service (INEDOBMAGT) is running on the remote server and has a startup type of \"Automatic\"");
            writer.WriteLine(" - For the IIS agent, that both the BuildMasterAgent website and its associated application pool are running");
            writer.WriteLine(" - The firewall is not blocking incoming traffic on the port the agent is running");
            writer.WriteLine();
            writer.WriteLine("The BuildMaster server will not be able to perform any actions that are intended to occur on this server until this agent's status has been fixed.");
        }
        protected override void BuildHtmlBody(NotificationContext context, TextWriter writer)
        {
            var template = new Template(NUtil.GetHtmlEmailTemplate("ServerErrorTemplate.html"));
            template.Process((DataContext)context.Data, writer);
        }
    }
}
