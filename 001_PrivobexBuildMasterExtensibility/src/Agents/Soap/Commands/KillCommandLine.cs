/*
 * Asks SoapProcessDispatcher to kill the process registered under the given Guid, the kind of id
 * ExecuteCommandLine registers with, and returns null.
 */
using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class KillCommandLine : SoapAgentCommand
    {
        [Persistent]
        public Guid Id { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            SoapProcessDispatcher.Kill(this.Id);
            return null;
        }
    }
}
