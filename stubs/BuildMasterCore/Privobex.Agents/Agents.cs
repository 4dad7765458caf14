// Plain stand-in of the host's agent library (Privobex.Agents, Privobex.Extensibility.Agents): not the real server.
using System.IO;
using System.Reflection;
using Privobex.IO;

namespace Privobex.Agents
{
    /// <summary>File operations on the machine of an agent.</summary>
    public partial interface IFileOperationsExecuter
    {
        char DirectorySeparator { get; }
        string NewLine { get; }
        string CombinePath(string path1, string path2);
        Task<string> GetBaseWorkingDirectoryAsync();
        Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess);
        Task ClearDirectoryAsync(string path);
        Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite);
        Task CreateDirectoryAsync(string path);
        Task CreateZipFileAsync(string sourcePath, string targetFileName);
        Task DeleteDirectoriesAsync(string[] directoryNames);
        Task DeleteFilesAsync(string[] fileNames);
        Task<bool> DirectoryExistsAsync(string path);
        [Obsolete]
        Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite);
        Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options);
        Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory);
        Task<bool> FileExistsAsync(string path);
        Task<FileAttributes> GetAttributesAsync(string path);
        Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path);
        Task<SlimFileInfo> GetFileInfoAsync(string path);
        Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask);
        Task MoveDirectoryAsync(string sourceDirName, string destDirName);
        Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite);
        Task SetAttributesAsync(string path, FileAttributes fileAttributes);
        Task SetLastWriteTimeAsync(string path, DateTime lastModified);
    }

    public static partial class FileOperationsExecuter
    {
        public static string GetBaseWorkingDirectory(IFileOperationsExecuter fileOps) => fileOps.GetBaseWorkingDirectoryAsync().GetAwaiter().GetResult();
    }

    /// <summary>Runs a method on the agent's machine.</summary>
    public partial interface IRemoteMethodExecuter
    {
        Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters);
    }

    /// <summary>Calls of a delegate's method and target on the agent, with its arguments.</summary>
    public static partial class RemoteMethodExecuter
    {
        public static Task<object> InvokeMethodAsync(this IRemoteMethodExecuter exec, Delegate method, object[] args) => exec.InvokeMethodAsync(method.Method, method.Target, args);

        private static T Call<T>(IRemoteMethodExecuter exec, Delegate method, params object[] args) => (T)exec.InvokeMethodAsync(method, args).GetAwaiter().GetResult();
        private static async Task<T> CallAsync<T>(IRemoteMethodExecuter exec, Delegate method, params object[] args) => (T)await exec.InvokeMethodAsync(method, args).ConfigureAwait(false);

        public static TResult InvokeFunc<TResult>(this IRemoteMethodExecuter exec, Func<TResult> f) => Call<TResult>(exec, f);
        public static TResult InvokeFunc<T1, TResult>(this IRemoteMethodExecuter exec, Func<T1, TResult> f, T1 a1) => Call<TResult>(exec, f, a1);
        public static TResult InvokeFunc<T1, T2, TResult>(this IRemoteMethodExecuter exec, Func<T1, T2, TResult> f, T1 a1, T2 a2) => Call<TResult>(exec, f, a1, a2);
        public static TResult InvokeFunc<T1, T2, T3, TResult>(this IRemoteMethodExecuter exec, Func<T1, T2, T3, TResult> f, T1 a1, T2 a2, T3 a3) => Call<TResult>(exec, f, a1, a2, a3);
        public static void InvokeAction(this IRemoteMethodExecuter exec, Action a) => Call<object>(exec, a);
        public static void InvokeAction<T1>(this IRemoteMethodExecuter exec, Action<T1> a, T1 a1) => Call<object>(exec, a, a1);
        public static Task<TResult> InvokeFuncAsync<T1, TResult>(this IRemoteMethodExecuter exec, Func<T1, TResult> f, T1 a1) => CallAsync<TResult>(exec, f, a1);
        public static Task<TResult> InvokeFuncAsync<T1, T2, TResult>(this IRemoteMethodExecuter exec, Func<T1, T2, TResult> f, T1 a1, T2 a2) => CallAsync<TResult>(exec, f, a1, a2);
        public static Task InvokeActionAsync<T1>(this IRemoteMethodExecuter exec, Action<T1> a, T1 a1) => exec.InvokeMethodAsync(a, new object[] { a1 });
        public static Task InvokeActionAsync<T1, T2>(this IRemoteMethodExecuter exec, Action<T1, T2> a, T1 a1, T2 a2) => exec.InvokeMethodAsync(a, new object[] { a1, a2 });
        public static Task InvokeActionAsync<T1, T2, T3>(this IRemoteMethodExecuter exec, Action<T1, T2, T3> a, T1 a1, T2 a2, T3 a3) => exec.InvokeMethodAsync(a, new object[] { a1, a2, a3 });
    }

    /// <summary>Starts processes on the agent's machine.</summary>
    public partial interface IRemoteProcessExecuter
    {
        IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo);
        Task<string> GetEnvironmentVariableValueAsync(string name);
    }

    public partial interface IRemoteProcess : IDisposable
    {
        event EventHandler Exited;
        event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        int? ExitCode { get; }
        void Start();
        void Terminate();
        Task WaitAsync(CancellationToken cancellationToken);
    }

    public partial class ProcessDataReceivedEventArgs : EventArgs
    {
        public ProcessDataReceivedEventArgs(string data) => this.Data = data;
        public string Data { get; }
    }

    public sealed partial class RemoteProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
    }

    /// <summary>Where an agent listens.</summary>
    public sealed partial class AgentEndpoint
    {
    }
}

namespace Privobex.Extensibility.Agents
{
    /// <summary>A connection to a server: hands out its services (file operations, processes ...).</summary>
    public abstract partial class Agent
    {
        /// <summary>The service, or null when this agent does not offer it.</summary>
        public abstract TService GetService<TService>() where TService : class;
    }
}
