/*
 * Contracts for a cancellable, awaitable scheduled process and for a context told when it exits.
 */
using System;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal interface IScheduledProcessContext
    {
        void ProcessExited();
    }

    internal interface IScheduledProcess : IAsyncResult
    {
        bool Cancel();
    }
}
