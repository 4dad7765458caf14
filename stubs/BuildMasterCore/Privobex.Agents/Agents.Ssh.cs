// Plain stand-in of the host's agent library (Privobex.Agents): what the SSH agent implements and calls. Not the real server.
using System.IO;

namespace Privobex.Agents
{
    /// <summary>File operations of an agent on a POSIX machine: with permission bits.</summary>
    public partial interface ILinuxFileOperationsExecuter : IFileOperationsExecuter
    {
        Task SetFileModeAsync(string path, int posixFileMode);
        Task CreateDirectoryAsync(string path, int posixFileMode);
        Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode);
    }

    public partial interface IRemoteProcess
    {
        void Wait(CancellationToken cancellationToken);
    }

    public sealed partial class RemoteProcessStartInfo
    {
        /// <summary>A file on the agent that takes the process's output.</summary>
        public string OutputFileName { get; set; }
    }
}
