/*
 * Lets a TCP agent command receive a callback for leveled log messages.
 */
using System;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    interface ILoggedTcpAgentCommand : ITcpAgentCommand
    {
        Action<MessageLevel, string> Log { set; }
    }
}
