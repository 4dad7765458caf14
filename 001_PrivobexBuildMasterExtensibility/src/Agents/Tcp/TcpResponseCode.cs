/*
 * Byte-sized TCP response codes, numbered from 0 in declaration order.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal enum TcpResponseCode : byte
    {
        ActionSucceeded,
        ActionFailed,
        LogMessage,
        ProcessOutput,
        ProcessError,
        JobOutput
    }
}
