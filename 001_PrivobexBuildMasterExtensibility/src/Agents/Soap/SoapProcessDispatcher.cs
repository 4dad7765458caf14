/*
 * Keeps running processes by GUID so that a later call can kill one by its id. An entry is removed
 * when its process raises Exited, and every access locks the dictionary.
 */
using System;
using System.Collections.Generic;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    internal static class SoapProcessDispatcher
    {
        private const int IdleProcessTimeout = 60000;

        private static readonly Dictionary<Guid, IProcess> RunningProcesses = new Dictionary<Guid, IProcess>();

        public static void Start(Guid id, IProcess process)
        {
            process.Exited += (s, e) =>
                {
                    lock (RunningProcesses)
                    {
                        RunningProcesses.Remove(id);
                    }
                };

            process.Start();

            lock (RunningProcesses)
            {
                // An existing entry with the same id is replaced.
                RunningProcesses[id] = process;
            }
        }
        public static void Kill(Guid processId)
        {
            lock (RunningProcesses)
            {
                try
                {
                    // An unknown id, or a failure inside Kill, is swallowed, so the call does
                    // nothing.
                    RunningProcesses[processId].Kill();
                }
                catch { }
            }
        }
    }
}
