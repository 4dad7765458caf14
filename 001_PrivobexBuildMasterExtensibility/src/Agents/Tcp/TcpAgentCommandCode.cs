/*
 * Byte-sized command codes for the TCP agent. The values are implicit and count from 0 in
 * declaration order, so GetHostedAgentInfo is 0 and RunJob is 16.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal enum TcpAgentCommandCode: byte
    {
        GetHostedAgentInfo,
        GetRemoteExecutionStatus,
        IsLocked,
        LockForUpdate,
        Restart,
        Unlock,
        UpdateCore,
        UpdateExtensions,
        InvokeMethod,
        ExecutePackagedCommand,
        LaunchProcess,
        KillProcess,
        CreateZipFile,
        ExtractZipFile,
        Handshake,
        LaunchBinaryDataProcess,
        RunJob
    }
}
