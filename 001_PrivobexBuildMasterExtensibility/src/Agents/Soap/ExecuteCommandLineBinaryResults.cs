/*
 * Holds a command-line run's exit code, its raw output and error bytes, and its start and exit
 * times as ticks.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    internal sealed class ExecuteCommandLineBinaryResults
    {
        public int ExitCode { get; set; }
        public byte[] Output { get; set; }
        public byte[] Error { get; set; }
        public long StartTimeTicks { get; set; }
        public long ExitTimeTicks { get; set; }
    }
}
