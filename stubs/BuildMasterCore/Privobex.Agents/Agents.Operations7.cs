// Plain stand-in of the host's agent library: the file operations that operations call in forms the executer does not
// declare (single deletes, a listing that waits), and services asked for asynchronously.
using Privobex.IO;

namespace Privobex.Agents
{
    public static partial class FileOperationsExecuter
    {
        public static Task DeleteFileAsync(this IFileOperationsExecuter fileOps, string path) => fileOps.DeleteFilesAsync(new[] { path });
        public static Task DeleteDirectoryAsync(this IFileOperationsExecuter fileOps, string path) => fileOps.DeleteDirectoriesAsync(new[] { path });
        public static IList<SlimFileSystemInfo> GetFileSystemInfos(this IFileOperationsExecuter fileOps, string path, MaskingContext mask) => fileOps.GetFileSystemInfosAsync(path, mask).GetAwaiter().GetResult();
    }
}

namespace Privobex.Extensibility.Agents
{
    public abstract partial class Agent
    {
        /// <summary>The service; an agent that does not offer it fails.</summary>
        public Task<TService> GetServiceAsync<TService>() where TService : class =>
            Task.FromResult(this.GetService<TService>() ?? throw new NotSupportedException($"The agent does not offer {typeof(TService).Name}."));
    }
}
