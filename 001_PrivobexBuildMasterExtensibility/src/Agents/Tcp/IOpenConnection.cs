/*
 * Declares an internal contract that exposes an open connection's TCP agent client and an integer
 * token, both read-only.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal interface IOpenConnection
    {
        TcpAgentClient Client { get; }
        int Token { get; }
    }
}
