/*
 * Sends a RemoteJob to the agent and runs it there through TcpAgentJobManager. On the wire it
 * writes the job's concrete type name, a flag byte with an optional 16-byte JobId, and then
 * whatever the job writes for itself. Deserialize recreates the job from that type name before
 * letting it read its own data. The job also handles response serialization, so Job must be set on
 * both ends before a response is handled.
 */
using System;
using System.IO;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.RunJob)]
    internal sealed class RunJob : TcpAgentCommand<object>
    {
        public RemoteJob Job { get; set; }
        public Action<byte[]> SendJobOutput { get; set; }

        protected override object Execute(ITcpAgentServiceHost host)
        {
            // SendJobOutput is not serialized, so it is attached here, before the run, so the
            // job's posted data reaches the sender.
            this.Job.PostData = this.SendJobOutput;
            return TcpAgentJobManager.RunJob(this.Job);
        }
        protected override void Serialize(BinaryWriter writer)
        {
            var type = this.Job.GetType();
            writer.Write(type.FullName + "," + type.Assembly.GetName().Name);
            if (this.Job.JobId.HasValue)
            {
                writer.Write((byte)1);
                writer.Write(this.Job.JobId.Value.ToByteArray());
            }
            else
            {
                writer.Write((byte)0);
            }

            this.Job.Serialize(writer.BaseStream);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            var typeStr = reader.ReadString();
            // The true argument lets CreateInstance use a non-public parameterless constructor.
            var job = (RemoteJob)Activator.CreateInstance(Type.GetType(typeStr), true);

            // A flag of 1 means the 16 bytes from Guid.ToByteArray follow; 0 means no JobId.
            if (reader.ReadByte() == 1)
                job.JobId = new Guid(reader.ReadBytes(16));

            job.Deserialize(reader.BaseStream);
            this.Job = job;
        }
        protected override void SerializeResponse(object response, BinaryWriter writer)
        {
            this.Job.SerializeResponse(writer.BaseStream, response);
        }
        protected override object DeserializeResponse(BinaryReader reader)
        {
            return this.Job.DeserializeResponse(reader.BaseStream);
        }
    }
}
