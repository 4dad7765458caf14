/*
 * Exposes one method that returns an agent's endpoint.
 */
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    public interface IHostedAgent
    {
        AgentEndpoint GetEndpoint();
    }
}
