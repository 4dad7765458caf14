/*
 * Runs a remote action's named command on the agent and sends back one of two things: the
 * command's text result with the variables it added or changed, or the exception it threw. The
 * caller fills Action, CommandName, CommandArguments and DisableQueue, and Serialize writes them.
 * The agent reads them back with Deserialize in the same field order, runs Execute and returns a
 * PackagedResult, which SerializeResponse and DeserializeResponse carry back. Before the action
 * starts, Execute hooks two of its events: one snapshots the context variables so changed ones can
 * be found afterwards, and one forwards log messages to the log delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.ExecutePackagedCommand)]
    internal sealed class ExecutePackagedCommand : TcpAgentCommand<ExecutePackagedCommand.PackagedResult>, ILoggedTcpAgentCommand
    {
        public RemoteActionBase Action { get; set; }
        public string CommandName { get; set; }
        public string[] CommandArguments { get; set; }
        public bool DisableQueue { get; set; }

        /// <summary>
        /// Set only through the interface, before Execute runs; every message the action logs is
        /// passed to it, so it must be non-null once the action starts logging.
        /// </summary>
        Action<MessageLevel, string> ILoggedTcpAgentCommand.Log { set { this.log = value; } }
        private Action<MessageLevel, string> log;

        protected override PackagedResult Execute(ITcpAgentServiceHost host)
        {
            // Stays empty unless BeforeProcessRemoteCommand fires; in that case every context
            // variable counts as updated in the diff below.
            var originalVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string result;
            KeyValuePair<string, string>[] updatedVars;

            try
            {
                // The snapshot copies the context variables with a case-insensitive comparer, so
                // the later lookup matches keys regardless of case.
                this.Action.BeforeProcessRemoteCommand += (s, e) => originalVars = new Dictionary<string, string>(((IActionExecutionContext)this.Action.Context).Variables, StringComparer.OrdinalIgnoreCase);

                this.Action.LogReceived += (s, e) => this.log(e.LogLevel, e.Message);

                if (this.DisableQueue)
                    result = RemoteCommandExecuter.ExecuteCommandWithoutQueue(this.Action, this.CommandName, this.CommandArguments);
                else
                    result = RemoteCommandExecuter.ExecuteCommand(this.Action, this.CommandName, this.CommandArguments);
            }
            catch (Exception ex)
            {
                // Any failure ends here with only Error set, so the variable diff is skipped and
                // CommandResult and UpdatedVariables stay null.
                return new PackagedResult { Error = SoapExceptionWrapper.WrapException(ex) };
            }

            // Keeps variables that are new or whose value differs. Example: snapshot {A=1, B=2}
            // and context afterwards {A=1, b=3, C=4} give [b=3, C=4], because b finds B but its
            // value changed. Variables the command removed are not reported.
            updatedVars = ((IActionExecutionContext)this.Action.Context)
                .Variables
                .Where(p => !originalVars.ContainsKey(p.Key) || originalVars[p.Key] != p.Value)
                .ToArray();

            return new PackagedResult { CommandResult = result, UpdatedVariables = updatedVars };
        }
        /// <summary>
        /// Writes the length-prefixed action bytes, the command name, the argument count, each
        /// argument and then the queue flag, and Deserialize reads them in exactly this order.
        /// CommandArguments must be non-null; a null name or a null argument arrives as an empty
        /// string.
        /// </summary>
        protected override void Serialize(BinaryWriter writer)
        {
            byte[] compressedSerializedAction = SlimBinaryFormatter.SerializeToByteArray(this.Action);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, compressedSerializedAction.Length);
            writer.Write(compressedSerializedAction);
            writer.Write(this.CommandName ?? string.Empty);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.CommandArguments.Length);
            foreach (var arg in this.CommandArguments)
                writer.Write(arg ?? string.Empty);
            writer.Write(this.DisableQueue);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            int length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            this.Action = (RemoteActionBase)SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(length));
            this.CommandName = reader.ReadString();
            this.CommandArguments = new string[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < this.CommandArguments.Length; i++)
                this.CommandArguments[i] = reader.ReadString();
            this.DisableQueue = reader.ReadBoolean();
        }

        /// <summary>
        /// A leading true marks success and is followed by the result text, the variable count and
        /// the key/value pairs. A leading false is followed only by the length-prefixed exception
        /// bytes. On success UpdatedVariables must be non-null.
        /// </summary>
        protected override void SerializeResponse(PackagedResult response, BinaryWriter writer)
        {
            if (response.Error == null)
            {
                writer.Write(true);
                writer.Write(response.CommandResult ?? string.Empty);
                SlimBinaryFormatter.WriteLength(writer.BaseStream, response.UpdatedVariables.Length);
                foreach (var varvalue in response.UpdatedVariables)
                {
                    writer.Write(varvalue.Key);
                    writer.Write(varvalue.Value ?? string.Empty);
                }
            }
            else
            {
                writer.Write(false);
                byte[] compressedSerializedException = SlimBinaryFormatter.SerializeToByteArray(response.Error);
                SlimBinaryFormatter.WriteLength(writer.BaseStream, compressedSerializedException.Length);
                writer.Write(compressedSerializedException);
            }
        }
        /// <summary>
        /// The first boolean decides which fields follow, matching SerializeResponse.
        /// </summary>
        protected override PackagedResult DeserializeResponse(BinaryReader reader)
        {
            if (reader.ReadBoolean())
            {
                string result = reader.ReadString();
                var updatedVars = new KeyValuePair<string, string>[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
                for (int i = 0; i < updatedVars.Length; i++)
                {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    updatedVars[i] = new KeyValuePair<string, string>(key, value);
                }
                return new PackagedResult { CommandResult = result, UpdatedVariables = updatedVars };
            }
            else
            {
                var length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
                var exception = (Exception)SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(length));
                return new PackagedResult { Error = exception };
            }
        }

        /// <summary>
        /// Either CommandResult with UpdatedVariables or, when the action failed, Error; this class
        /// never fills both.
        /// </summary>
        public sealed class PackagedResult
        {
            public string CommandResult { get; set; }
            public KeyValuePair<string, string>[] UpdatedVariables { get; set; }
            public Exception Error { get; set; }
        }
    }
}
