/*
 * Always throws NotSupportedException, whatever Id is set to, so callers cannot rely on this
 * command.
 */
using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class QueryCommandLine : SoapAgentCommand
    {
        [Persistent]
        public int Id { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            throw new NotSupportedException();
        }
    }
}
