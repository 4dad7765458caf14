/*
 * Serializable holder for a finished process's exit code, its start and exit times in ticks, and
 * its standard error and output as reference type TData, such as byte[].
 */
using System;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap

{
#pragma warning disable 1591
    [Serializable]
    internal sealed class SoapProcessResults<TData> where TData : class
    {
        public SoapProcessResults()
        {
        }

        public int ExitCode { get; set; }
        public long StartTimeTicks { get; set; }
        public long ExitTimeTicks { get; set; }
        public TData StandardError { get; set; }
        public TData StandardOutput { get; set; }
    }
#pragma warning restore 1591
}
