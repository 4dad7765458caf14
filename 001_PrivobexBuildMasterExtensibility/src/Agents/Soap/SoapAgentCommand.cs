/*
 * Base for commands run on an agent host; ToPersistedXml serializes the command itself through
 * Persistence.
 */
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [SlimSerializable]
    public abstract class SoapAgentCommand
    {
        public abstract object Execute(ISoapAgentWebServiceHost host);

        public string ToPersistedXml()
        {
            return Persistence.SerializeToPersistedObjectXml(this);
        }
    }
}
