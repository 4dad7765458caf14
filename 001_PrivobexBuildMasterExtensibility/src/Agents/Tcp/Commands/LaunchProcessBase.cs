/*
 * Starts a process on the agent, streams its output back while it runs and returns its exit code.
 * LaunchProcessBase carries the file name, arguments, working directory and environment variables
 * over the wire and builds an AgentProcessStartInfo from them. The text and binary subclasses
 * differ only in the process class they create and in how output reaches SendProcessOutput and
 * SendProcessError. Those two delegates are not serialized, so they must be set on the executing
 * side before Execute runs.
 */
using Privobex.Diagnostics;
using Privobex.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.LaunchProcess)]
    internal sealed class LaunchTextDataProcess : LaunchProcessBase
    {
        protected override int Execute(ITcpAgentServiceHost host)
        {
            var process = new LocalTextDataProcess(this.GetAgentProcessStartInfo());
            // Stored before Start so that KillProcess, called from another thread while Execute
            // waits, can reach the running process.
            this.Process = process;
            // Each text chunk is sent as UTF-8 bytes; a null Data is sent as an empty array
            // instead of being dropped.
            process.OutputDataReceived += (s, e) => this.SendProcessOutput(System.Text.Encoding.UTF8.GetBytes(e.Data ?? string.Empty));
            process.ErrorDataReceived += (s, e) => this.SendProcessError(System.Text.Encoding.UTF8.GetBytes(e.Data ?? string.Empty));
            process.Start();
            AgentExtensions.WaitForExit(process);
            return process.ExitCode;
        }
    }

    [TcpAgentCommand(TcpAgentCommandCode.LaunchBinaryDataProcess)]
    internal sealed class LaunchBinaryDataProcess : LaunchProcessBase
    {
        protected override int Execute(ITcpAgentServiceHost host)
        {
            var process = new LocalBinaryDataProcess(this.GetAgentProcessStartInfo());
            this.Process = process;
            process.OutputDataReceived += (s, e) => this.SendProcessOutput(e.Data);
            process.ErrorDataReceived += (s, e) => this.SendProcessError(e.Data);
            process.Start();
            AgentExtensions.WaitForExit(process);
            return process.ExitCode;
        }
    }

    internal abstract class LaunchProcessBase : TcpAgentCommand<int>
    {
        protected LaunchProcessBase()
        {
            this.EnvironmentVariables = new Dictionary<string, string>();
        }

        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public Dictionary<string, string> EnvironmentVariables { get; private set; }
        public Action<byte[]> SendProcessOutput { get; set; }
        public Action<byte[]> SendProcessError { get; set; }

        protected IProcess Process { get; set; }
        /// <summary>
        /// Does nothing when no process was started or it has already exited. Exceptions, such as
        /// the process exiting between the check and Kill, are swallowed.
        /// </summary>
        public void KillProcess()
        {
            try
            {
                if (this.Process != null && !this.Process.HasExited)
                    this.Process.Kill();
            }
            catch{ }
        }
        protected AgentProcessStartInfo GetAgentProcessStartInfo()
        {
            var info = new AgentProcessStartInfo
            {
                FileName = this.FileName,
                Arguments = this.Arguments,
                WorkingDirectory = this.WorkingDirectory
            };

            // Indexer assignment lets these values replace any entry of the same name already in
            // the start info.
            foreach (var v in this.EnvironmentVariables)
                info.EnvironmentVariables[v.Key] = v.Value;

            return info;
        }

        /// <summary>
        /// FileName must be non-null; a null Arguments, WorkingDirectory or variable value arrives
        /// as an empty string.
        /// </summary>
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(this.FileName);
            writer.Write(this.Arguments ?? string.Empty);
            writer.Write(this.WorkingDirectory ?? string.Empty);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, this.EnvironmentVariables.Count);
            foreach (var v in this.EnvironmentVariables)
            {
                writer.Write(v.Key);
                writer.Write(v.Value ?? string.Empty);
            }
        }
        protected override void Deserialize(BinaryReader reader)
        {
            this.FileName = reader.ReadString();
            this.Arguments = reader.ReadString();
            this.WorkingDirectory = reader.ReadString();
            int count = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();
                // Indexer assignment means a repeated name keeps its last value.
                this.EnvironmentVariables[name] = value;
            }
        }

        /// <summary>
        /// The response is only the exit code, written as a four-byte integer.
        /// </summary>
        protected override void SerializeResponse(int response, BinaryWriter writer)
        {
            writer.Write(response);
        }
        protected override int DeserializeResponse(BinaryReader reader)
        {
            return reader.ReadInt32();
        }
    }
}
