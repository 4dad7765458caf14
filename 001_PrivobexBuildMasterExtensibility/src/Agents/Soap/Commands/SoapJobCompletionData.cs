/*
 * Carries the posted messages and either the serialized response or the exception back from
 * RunJob.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    [Serializable]
    internal sealed class SoapJobCompletionData
    {
        public byte[][] Messages { get; set; }
        public byte[] Response { get; set; }
        public Exception Exception { get; set; }
    }
}
