/*
 * Rebuilds a job from its type name and serialized bytes, runs it to completion, and returns the
 * serialized response together with every message the job posted while running. A failure is
 * returned inside the completion data rather than thrown, so messages posted before the failure
 * still reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Privobex.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class RunJob : SoapAgentCommand
    {
        [Persistent]
        public string JobTypeName { get; set; }
        [Persistent]
        public byte[] JobData { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            var messages = new List<byte[]>();
            var job = (RemoteJob)Activator.CreateInstance(Type.GetType(this.JobTypeName));
            job.Deserialize(new MemoryStream(this.JobData, false));
            // Messages are added under a lock so posts from concurrent threads cannot corrupt the
            // list.
            job.PostData = b =>
            {
                lock (messages)
                    messages.Add(b);
            };
            try
            {
                // Waiting on Result blocks this call until the job ends and wraps any failure in
                // an AggregateException, whose inner exception is kept below.
                var response = job.ExecuteAsync(System.Threading.CancellationToken.None).Result;
                var ms = new MemoryStream();
                job.SerializeResponse(ms, response);

                return new SoapJobCompletionData
                {
                    Messages = messages.ToArray(),
                    Response = ms.ToArray()
                };
            }
            catch (AggregateException ex)
            {
                return new SoapJobCompletionData
                {
                    Messages = messages.ToArray(),
                    Exception = ex.InnerException
                };
            }
        }
    }
}
