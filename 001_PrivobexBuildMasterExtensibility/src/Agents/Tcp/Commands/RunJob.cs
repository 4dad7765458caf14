/*
 * Sends a RemoteJob to the agent and runs it through TcpAgentJobManager.RunJob; the job itself
 * owns the format of its payload and response. On the wire come the job's type name, an optional
 * job id, and then whatever the job's Serialize writes.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.RunJob)]
    internal sealed class RunJob : TcpAgentCommand<object>
    {
        public RemoteJob Job { get; set; }
        public Action<byte[]> SendJobOutput { get; set; }

        protected override object Execute(ITcpAgentServiceHost host)
        {
            // not the coolest code, but gets job something to POST data with
            this.Job.PostData = this.SendJobOutput;
            return TcpAgentJobManager.RunJob(this.Job);
        }
        protected override void Serialize(BinaryWriter writer)
        {
            var typeInfo = this.Job.GetType();
            writer.Write(typeInfo.FullName + "," + typeInfo.Assembly.GetName().Name);

            // A flag byte of 1 is followed by the 16 bytes of the Guid, and 0 by nothing;
            // Deserialize reads exactly that.
            if (this.Job.JobId != null)
            {
                writer.Write((byte)1);
                writer.Write(this.Job.JobId.Value.ToByteArray());
            }
            else
                writer.Write((byte)0);

            this.Job.Serialize(writer.BaseStream);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            // The job type is resolved from its full name and assembly name and created through
            // SlimActivator before the job reads its own data.
            var job = (RemoteJob)SlimActivator.CreateInstance(Type.GetType(reader.ReadString()), true);
            if (reader.ReadByte() == 1)
            {
                var bytes = reader.ReadBytes(16);
                job.JobId = new Guid(bytes);
            }

            job.Deserialize(reader.BaseStream);
            this.Job = job;
        }

        protected override void SerializeResponse(object response, BinaryWriter writer)
        {
            this.Job.SerializeResponse(writer.BaseStream, response);
        }
        /// <summary>
        /// This.Job must already be set on the caller, because the job decides how its response is
        /// read.
        /// </summary>
        protected override object DeserializeResponse(BinaryReader reader)
        {
            return this.Job.DeserializeResponse(reader.BaseStream);
        }
    }
}
