// Plain stand-in of the host's helper library (Privobex): the helpers that notifiers call.
using System.IO;
using Privobex.BuildMaster.Extensibility.Agents;

namespace Privobex
{
    public static partial class PrivobexLib
    {
        public static partial class Util
        {
            public static AH.SwitchBuilder<TValue, TResult> Switch<TValue, TResult>(TValue value) => AH.Switch<TValue, TResult>(value);
        }
    }

    public static partial class Util
    {
        public static partial class Agents
        {
            /// <summary>The remote agent of the server (its Agent_Configuration).</summary>
            public static AgentBase CreateAgentFromId(int serverId) => BuildMasterAgent.Create(serverId) as AgentBase
                ?? throw new InvalidOperationException($"Server {serverId} has no remote agent.");
        }
    }
}

namespace Privobex.IO
{
    public partial class SlimMemoryStream : MemoryStream
    {
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents
{
    public sealed partial class AgentDescription
    {
        /// <summary>Where the agent is reached: its description is its URL.</summary>
        public string EndPoint => this.Description;
    }
}
