/*
 * Carries a remote action and a named command across the agent connection and runs the command on
 * the agent side. It sends back the command's string result and the variables it added or changed,
 * or the exception it raised. The caller fills Action, CommandName, CommandArguments and
 * DisableQueue, and Serialize writes them. The agent rebuilds them with Deserialize and calls
 * Execute, and the reply travels through SerializeResponse and DeserializeResponse, which must
 * keep the same field order. Log messages raised by the action go out through the delegate that
 * the host sets via ILoggedTcpAgentCommand.Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.ExecutePackagedCommand)]
    internal sealed class ExecutePackagedCommand : TcpAgentCommand<ExecutePackagedCommand.PackagedResult>, ILoggedTcpAgentCommand
    {
        /// <summary>
        /// Must be set before Execute runs, because the LogReceived handler calls it directly.
        /// </summary>
        private Action<MessageLevel, string> log;

        public ExecutePackagedCommand() { }

        public RemoteActionBase Action { get; set; }
        public string CommandName { get; set; }
        public string[] CommandArguments { get; set; }
        public bool DisableQueue { get; set; }

        Action<MessageLevel, string> ILoggedTcpAgentCommand.Log
        {
            set { this.log = value; }
        }

        protected override PackagedResult Execute(ITcpAgentServiceHost host)
        {
            // Starts empty, so if BeforeProcessRemoteCommand never fires, every variable present
            // afterwards counts as changed.
            var originalVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string result;
            try
            {
                // The variables are snapshotted when the command begins processing, so values set
                // before that moment aren't reported back as changes.
                this.Action.BeforeProcessRemoteCommand += (s, e) => originalVars = new Dictionary<string, string>(this.Action.Context.Variables, StringComparer.OrdinalIgnoreCase);
                this.Action.LogReceived += (s, e) => this.log(e.LogLevel, e.Message);

                // DisableQueue picks which RemoteCommandExecuter entry point runs the command;
                // both return the command's string result.
                if (DisableQueue)
                {
                    result = RemoteCommandExecuter.ExecuteCommandWithoutQueue(this.Action, this.CommandName, this.CommandArguments);
                }
                else
                {
                    result = RemoteCommandExecuter.ExecuteCommand(this.Action, this.CommandName, this.CommandArguments);
                }
            }
            catch (Exception ex)
            {
                // Any failure during execution comes back as a result holding only the wrapped
                // exception, with no command result and no variables.
                return new PackagedResult
                {
                    Error = SoapExceptionWrapper.WrapException(ex)
                };
            }

            // Keys match case-insensitively and values are compared with ordinal string
            // inequality. Example: snapshot {A=1, B=2} and final {A=1, B=5, C=7} yield B=5 and
            // C=7. Keys removed during execution are not listed.
            var changedVars = this.Action.Context.Variables.Where(p => !originalVars.ContainsKey(p.Key) || originalVars[p.Key] != p.Value).ToArray();

            return new PackagedResult
            {
                CommandResult = result,
                UpdatedVariables = changedVars
            };
        }
        protected override void Serialize(BinaryWriter writer)
        {
            // The action goes first as a length-prefixed byte block, so Deserialize can read
            // exactly that many bytes before the string fields.
            var actionBytes = SlimBinaryFormatter.SerializeToByteArray(this.Action);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, actionBytes.Length);
            writer.Write(actionBytes);

            // A null name or null argument is written as an empty string and arrives as empty, not
            // null. CommandArguments itself must be non-null because its Length is written.
            writer.Write(this.CommandName ?? string.Empty);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.CommandArguments.Length);
            foreach (var arg in this.CommandArguments)
                writer.Write(arg ?? string.Empty);

            writer.Write(this.DisableQueue);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            var actionBytesLength = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            // Reads the fields in exactly the order Serialize wrote them: action block, name,
            // argument count and arguments, then the queue flag.
            this.Action = (RemoteActionBase)SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(actionBytesLength));

            this.CommandName = reader.ReadString();
            this.CommandArguments = new string[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < this.CommandArguments.Length; i++)
                this.CommandArguments[i] = reader.ReadString();
            this.DisableQueue = reader.ReadBoolean();
        }
        protected override void SerializeResponse(PackagedResult response, BinaryWriter writer)
        {
            // A leading boolean tells DeserializeResponse which layout follows: true for the
            // result plus variable pairs, false for a length-prefixed serialized exception.
            if (response.Error == null)
            {
                writer.Write(true);
                writer.Write(response.CommandResult ?? string.Empty);

                // UpdatedVariables must be non-null on the success path; each pair is written key
                // then value, and null values are sent as empty strings.
                SlimBinaryFormatter.WriteLength(writer.BaseStream, response.UpdatedVariables.Length);

                foreach (var pair in response.UpdatedVariables)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value ?? string.Empty);
                }
            }
            else
            {
                writer.Write(false);

                var errorBytes = SlimBinaryFormatter.SerializeToByteArray(response.Error);

                SlimBinaryFormatter.WriteLength(writer.BaseStream, errorBytes.Length);
                writer.Write(errorBytes);
            }
        }
        protected override PackagedResult DeserializeResponse(BinaryReader reader)
        {
            if (reader.ReadBoolean())
            {
                var result = reader.ReadString();
                var updatedVars = new KeyValuePair<string, string>[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
                for (int i = 0; i < updatedVars.Length; i++)
                {
                    var name = reader.ReadString();
                    var value = reader.ReadString();
                    updatedVars[i] = new KeyValuePair<string, string>(name, value);
                }

                return new PackagedResult
                {
                    CommandResult = result,
                    UpdatedVariables = updatedVars
                };
            }
            else
            {
                // The error block is read by its length prefix and deserialized back into an
                // Exception, which the caller finds in Error.
                var errorBytes = reader.ReadBytes(SlimBinaryFormatter.ReadLength(reader.BaseStream));
                var error = (Exception)SlimBinaryFormatter.DeserializeFromByteArray(errorBytes);

                return new PackagedResult
                {
                    Error = error
                };
            }
        }

        public sealed class PackagedResult
        {
            public string CommandResult { get; set; }
            public KeyValuePair<string, string>[] UpdatedVariables { get; set; }
            public Exception Error { get; set; }
        }
    }
}
