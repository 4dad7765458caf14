/*
 * Holds a remote run's exit code, its start and exit times as ticks, and its captured output and
 * error text.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    internal sealed class SoapProcessResults
    {
        public int ExitCode { get; set; }
        public long StartTimeTicks { get; set; }
        public long ExitTimeTicks { get; set; }
        public string StandardError { get; set; }
        public string StandardOutput { get; set; }
    }
}
