/*
 * Byte-sized response codes, numbered from 0 in declaration order.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    enum TcpResponseCode : byte
    {
        ActionSucceeded,
        ActionFailed,
        LogMessage,
        ProcessOutput,
        ProcessError,
        JobOutput
    }
}
