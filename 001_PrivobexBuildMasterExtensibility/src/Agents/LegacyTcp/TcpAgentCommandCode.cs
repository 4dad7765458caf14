/*
 * Byte-sized command codes numbered 0 to 16 in declaration order, so reordering or inserting
 * members changes the value of every later code.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    enum TcpAgentCommandCode : byte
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
