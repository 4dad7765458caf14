// Plain stand-in of the host's agent SDK (Privobex.BuildMaster.Extensibility.Agents): not the real server.
// The older, synchronous API has three names that Privobex.Agents also has (IFileOperationsExecuter, IRemoteMethodExecuter,
// IHostedAgent); those live in ...Agents.Synchronous, which the few files that implement them import.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Files;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>An agent of a server: the local one (this machine) or a remote one configured for the server in the store.</summary>
    public abstract partial class BuildMasterAgent : Privobex.Extensibility.Agents.Agent, IDisposable
    {
        public override TService GetService<TService>() => this.GetAgentServiceInternal(typeof(TService)) as TService;
        protected virtual object GetAgentServiceInternal(Type serviceType) => null;
        public virtual RichDescription GetDescription() => new RichDescription(this.GetType().Name);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>The agent of the server: its Agent_Configuration (persisted object XML), or this machine when it has none.</summary>
        public static BuildMasterAgent Create(int serverId)
        {
            var server = DB.Table("Servers").FirstOrDefault(r => (int)r["Server_Id"] == serverId) ?? throw new ArgumentException("No such server: " + serverId);
            var configuration = (string)server["Agent_Configuration"];
            return string.IsNullOrEmpty(configuration) ? CreateLocalAgent() : (BuildMasterAgent)Persistence.DeserializeFromPersistedObjectXml(configuration);
        }

        public static BuildMasterAgent CreateLocalAgent() => new LocalAgent();
    }

    /// <summary>This machine, through the plug-in's own LocalFileOperationsExecuter.</summary>
    internal sealed class LocalAgent : BuildMasterAgent
    {
        protected override object GetAgentServiceInternal(Type serviceType)
        {
            var local = (Synchronous.IFileOperationsExecuter)Assembly.Load("BuildMasterExtensions")
                .GetType("Privobex.BuildMaster.Extensibility.Agents.LocalFileOperationsExecuter", true).GetField("Instance").GetValue(null);
            if (serviceType == typeof(Privobex.Agents.IRemoteProcessExecuter))
                return new Privobex.Agents.LocalRemoteProcessExecuter();
            if (serviceType == typeof(Synchronous.IFileOperationsExecuter))
                return local;
            if (serviceType == typeof(Privobex.Agents.IFileOperationsExecuter))
                return new LocalFileOperations(local);
            if (serviceType == typeof(IRemoteProcessExecuter<ITextDataProcess>))
                return new LocalProcessExecuter();
            if (serviceType == typeof(IRemoteCommandExecuter))
                return new LocalRemoteCommandExecuter();
            return null;
        }
    }

    /// <summary>The file operations of this machine in the newer form, each handed to the older executer.</summary>
    internal sealed class LocalFileOperations : Privobex.Agents.IFileOperationsExecuter
    {
        private readonly Synchronous.IFileOperationsExecuter ops;

        public LocalFileOperations(Synchronous.IFileOperationsExecuter ops) => this.ops = ops;

        public char DirectorySeparator => this.ops.GetDirectorySeparator();
        public string NewLine => this.ops.GetNewLine();
        public string CombinePath(string path1, string path2) => this.ops.CombinePath(path1, path2);
        public Task<string> GetBaseWorkingDirectoryAsync() => Run(this.ops.GetBaseWorkingDirectory);
        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess) => Run(() => this.ops.OpenFile(path, fileMode, fileAccess));
        public Task ClearDirectoryAsync(string path) => Run(() => this.ops.ClearFolder(path));
        public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => Run(() => this.ops.CopyFile(sourcePath, targetPath, overwrite));
        public Task CreateDirectoryAsync(string path) => Run(() => this.ops.CreateDirectory(path));
        public Task CreateZipFileAsync(string sourcePath, string targetFileName) => Run(() => System.IO.Compression.ZipFile.CreateFromDirectory(sourcePath, targetFileName));
        public Task DeleteDirectoriesAsync(string[] directoryNames) => Run(() => this.ops.DeleteDirectories(directoryNames));
        public Task DeleteFilesAsync(string[] fileNames) => Run(() => this.ops.DeleteFiles(fileNames));
        public Task<bool> DirectoryExistsAsync(string path) => Run(() => this.ops.DirectoryExists(path));
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => Run(() => Util.Files.ExtractZipFile(sourceFileName, targetPath, overwrite));
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, Privobex.IO.FileCreationOptions options) => Run(() => Util.Files.ExtractZipFile(sourceFileName, targetPath, options));
        public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory) =>
            Run(() => this.ops.FileCopyBatch(sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory));
        public Task<bool> FileExistsAsync(string path) => Run(() => this.ops.FileExists(path));
        public Task<FileAttributes> GetAttributesAsync(string path) => Run(() => this.ops.GetFileInfo(path).Attributes);
        public Task<Privobex.IO.SlimDirectoryInfo> GetDirectoryInfoAsync(string path) => Run(() => this.ops.GetDirectoryInfo(path));
        public Task<Privobex.IO.SlimFileInfo> GetFileInfoAsync(string path) => Run(() => this.ops.GetFileInfo(path));
        public Task<IList<Privobex.IO.SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, Privobex.IO.MaskingContext mask) => Run(() => this.ops.GetFileSystemInfos(path, mask));
        public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => Run(() => this.ops.MoveDirectory(sourceDirName, destDirName));
        public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => Run(() => this.ops.MoveFile(sourceFileName, targetFileName, overwrite));
        public Task SetAttributesAsync(string path, FileAttributes fileAttributes) => Run(() => this.ops.SetAttributes(path, null, fileAttributes));
        public Task SetLastWriteTimeAsync(string path, DateTime lastModified) => Run(() => this.ops.SetAttributes(path, lastModified, null));

        private static Task Run(Action action) => Run(() => { action(); return true; });
        private static Task<T> Run<T>(Func<T> f)
        {
            try
            {
                return Task.FromResult(f());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
    }

    /// <summary>The older agent base: services by type parameter, a status and a description.</summary>
    public abstract partial class AgentBase : BuildMasterAgent
    {
        public override TService GetService<TService>() => this.GetAgentServiceInternal<TService>();
        protected abstract TService GetAgentServiceInternal<TService>() where TService : class;
        protected abstract string GetAgentStatusInternal(IHostedAgentContext context);
        public string GetAgentStatus(IHostedAgentContext context) => this.GetAgentStatusInternal(context);
        public abstract AgentDescription GetAgentDescription();
        public override RichDescription GetDescription() => new RichDescription(this.GetAgentDescription().Description);

        /// <summary>The server's extension files the agent lacks or has in another size or date, and the agent's files the server has not.</summary>
        protected ExtensionUpdates GetExtensionUpdates(IHostedAgentContext context, IHostedAgentInfo agentInfo)
        {
            var server = Util.Files.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = ExtensionsManager.ExtensionsPath, IncludeRootPath = true }).Entry.Files;
            var agent = agentInfo.ExtensionFiles.ToList();
            return new ExtensionUpdates
            {
                ToUpdate = server.Where(s => !agent.Any(a => string.Equals(a.Name, s.Name, StringComparison.OrdinalIgnoreCase) && a.Size == s.Size && a.LastModifiedDate.Ticks == s.LastModifiedDate.Ticks)).ToArray(),
                ToDelete = agent.Where(a => !server.Any(s => string.Equals(a.Name, s.Name, StringComparison.OrdinalIgnoreCase))).ToArray()
            };
        }
    }

    public sealed partial class ExtensionUpdates
    {
        public ExtendedFileEntryInfo[] ToUpdate { get; set; }
        public ExtendedFileEntryInfo[] ToDelete { get; set; }
        public bool Any() => this.ToUpdate.Length + this.ToDelete.Length > 0;
    }

    public sealed partial class AgentDescription
    {
        public AgentDescription(string description, bool secured)
        {
            this.Description = description;
            this.Secured = secured;
        }
        public string Description { get; }
        public bool Secured { get; }
    }

    public partial interface IHostedAgentContext
    {
    }

    public partial interface IHostedAgentInfo
    {
        IEnumerable<AssemblyName> CoreAssemblies { get; }
        IEnumerable<AssemblyName> ExtensionAssemblies { get; }
        IEnumerable<ExtendedFileEntryInfo> ExtensionFiles { get; }
    }

    public partial interface IHostedLegacyAgent
    {
        void Update(IHostedAgentContext context, byte[] coreAssemblyZip, IEnumerable<ExtendedFileEntryInfo> toUpdate, IEnumerable<ExtendedFileEntryInfo> toDelete);
        IHostedAgentInfo GetHostedAgentInfo(IHostedAgentContext context);
    }

    public partial interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken);
    }

    /// <summary>Work sent to an agent: it serializes itself and its result, runs there, and may post data back while it runs.</summary>
    public abstract partial class RemoteJob
    {
        public Guid? JobId { get; set; }
        public Action<byte[]> PostData { get; set; }
        public abstract Task<object> ExecuteAsync(CancellationToken cancellationToken);
        public abstract void Serialize(Stream stream);
        public abstract void Deserialize(Stream stream);
        public abstract void SerializeResponse(Stream stream, object result);
        public abstract object DeserializeResponse(Stream stream);
        /// <summary>Data the job posted on the agent, handed to the job on the server.</summary>
        public void NotifyDataReceived(Stream stream) => this.DataReceived(stream);
        protected virtual void DataReceived(Stream stream)
        {
        }
        /// <summary>Jobs that can stop early override it.</summary>
        public virtual void Cancel()
        {
        }
    }

    public partial interface IRemoteCommandExecuter
    {
        string ExecuteCommand(Actions.RemoteActionBase action, string commandName, string[] commandArgs);
        bool IsExecuting();
        void CancelCommand(int executionId);
    }

    public partial interface IRemoteZip
    {
        void CreateZipFile(string sourcePath, string targetFileName);
        void ExtractZipFile(string sourceFileName, string targetPath, bool overwrite);
    }

    public partial interface IEnvironmentVariableAccessor
    {
        string GetVariableValue(string name);
    }

    public partial interface IRemoteProcessExecuter<TProcess> where TProcess : IProcess
    {
        TProcess CreateProcess(AgentProcessStartInfo startInfo);
    }

    public partial interface IProcess : IDisposable
    {
        event EventHandler Exited;
        int ExitCode { get; }
        bool HasExited { get; }
        void Start();
        void Kill();
        bool WaitForExit(int? milliseconds);
    }

    public partial interface ITextDataProcess : IProcess
    {
        event EventHandler<ProcessDataReceivedEventArgs<string>> OutputDataReceived;
        event EventHandler<ProcessDataReceivedEventArgs<string>> ErrorDataReceived;
    }

    public partial interface IBinaryDataProcess : IProcess
    {
        event EventHandler<ProcessDataReceivedEventArgs<byte[]>> OutputDataReceived;
        event EventHandler<ProcessDataReceivedEventArgs<byte[]>> ErrorDataReceived;
    }

    public partial class ProcessDataReceivedEventArgs<TData> : EventArgs
    {
        public ProcessDataReceivedEventArgs(TData data) => this.Data = data;
        public TData Data { get; }
    }

    public sealed partial class AgentProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
    }

    /// <summary>A process of this machine whose output comes as lines of text.</summary>
    public sealed partial class LocalTextDataProcess : LocalProcessBase<string>, ITextDataProcess
    {
        public LocalTextDataProcess(AgentProcessStartInfo startInfo) : base(startInfo)
        {
        }
        protected override void BeginRead(Process process)
        {
            process.OutputDataReceived += (s, e) => { if (e.Data != null) this.OnOutput(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) this.OnError(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
    }

    /// <summary>A process of this machine whose output comes as blocks of bytes.</summary>
    public sealed partial class LocalBinaryDataProcess : LocalProcessBase<byte[]>, IBinaryDataProcess
    {
        private readonly List<Task> readers = new();
        public LocalBinaryDataProcess(AgentProcessStartInfo startInfo) : base(startInfo)
        {
        }
        protected override void BeginRead(Process process)
        {
            this.readers.Add(Pump(process.StandardOutput.BaseStream, this.OnOutput));
            this.readers.Add(Pump(process.StandardError.BaseStream, this.OnError));
        }
        protected override void EndRead() => Task.WaitAll(this.readers.ToArray());
        private static Task Pump(Stream stream, Action<byte[]> handler) => Task.Run(() =>
        {
            var buffer = new byte[4096];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                handler(buffer.Take(n).ToArray());
        });
    }

    public abstract partial class LocalProcessBase<TData> : IProcess
    {
        private readonly Process process;

        protected LocalProcessBase(AgentProcessStartInfo startInfo)
        {
            var info = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments ?? string.Empty)
            {
                WorkingDirectory = startInfo.WorkingDirectory ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            foreach (var v in startInfo.EnvironmentVariables)
                info.EnvironmentVariables[v.Key] = v.Value;
            this.process = new Process { StartInfo = info };
        }

        public event EventHandler Exited;
        public event EventHandler<ProcessDataReceivedEventArgs<TData>> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs<TData>> ErrorDataReceived;

        public int ExitCode => this.process.ExitCode;
        public bool HasExited => this.process.HasExited;

        public void Start()
        {
            this.process.Start();
            this.BeginRead(this.process);
        }
        public void Kill() => this.process.Kill();

        /// <summary>True once the process has exited and all its output has been handed on.</summary>
        public bool WaitForExit(int? milliseconds)
        {
            if (milliseconds != null && !this.process.WaitForExit(milliseconds.Value))
                return false;
            this.process.WaitForExit();
            this.EndRead();
            this.Exited?.Invoke(this, EventArgs.Empty);
            return true;
        }
        public void Dispose() => this.process.Dispose();

        protected abstract void BeginRead(Process process);
        protected virtual void EndRead()
        {
        }
        protected void OnOutput(TData data) => this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs<TData>(data));
        protected void OnError(TData data) => this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs<TData>(data));
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.Synchronous
{
    /// <summary>The older file operations, each a blocking call.</summary>
    public partial interface IFileOperationsExecuter
    {
        char GetDirectorySeparator();
        string GetNewLine();
        string CombinePath(string path1, string path2);
        GetDirectoryEntryResult GetDirectoryEntry(GetDirectoryEntryCommand command);
        ExtendedFileEntryInfo GetFileEntry(string path);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteFiles(string[] fileNames);
        void ClearFolder(string path);
        void DeleteDirectories(string[] directoryNames);
        void SetAttributes(string path, DateTime? lastModified, FileAttributes? fileAttributes);
        void FileCopyBatch(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory);
        void MoveDirectory(string sourceDirName, string destDirName);
        string GetBaseWorkingDirectory();
        Stream OpenFile(string fileName, FileMode mode, FileAccess access);
        Privobex.IO.SlimDirectoryInfo GetDirectoryInfo(string path);
        IList<Privobex.IO.SlimFileSystemInfo> GetFileSystemInfos(string path, Privobex.IO.MaskingContext mask);
        Privobex.IO.SlimFileInfo GetFileInfo(string path);
        void CopyFile(string sourcePath, string targetPath, bool overwrite);
        void MoveFile(string sourceFileName, string targetFileName, bool overwrite);
    }

    public partial interface IRemoteMethodExecuter
    {
        object InvokeMethod(MethodBase method, object instance, object[] parameters);
    }

    /// <summary>Calls of a delegate's method and target on the agent, with its arguments.</summary>
    public static partial class RemoteMethodExecuterExtensions
    {
        public static object InvokeMethod(this IRemoteMethodExecuter exec, Delegate method, params object[] args) => exec.InvokeMethod(method.Method, method.Target, args);
        public static TResult InvokeFunc<TResult>(this IRemoteMethodExecuter exec, Func<TResult> f) => (TResult)exec.InvokeMethod(f, new object[0]);
        public static TResult InvokeFunc<T1, TResult>(this IRemoteMethodExecuter exec, Func<T1, TResult> f, T1 a1) => (TResult)exec.InvokeMethod(f, a1);
        public static TResult InvokeFunc<T1, T2, TResult>(this IRemoteMethodExecuter exec, Func<T1, T2, TResult> f, T1 a1, T2 a2) => (TResult)exec.InvokeMethod(f, a1, a2);
        public static TResult InvokeFunc<T1, T2, T3, TResult>(this IRemoteMethodExecuter exec, Func<T1, T2, T3, TResult> f, T1 a1, T2 a2, T3 a3) => (TResult)exec.InvokeMethod(f, a1, a2, a3);
        public static void InvokeAction(this IRemoteMethodExecuter exec, Action a) => exec.InvokeMethod(a, new object[0]);
        public static void InvokeAction<T1>(this IRemoteMethodExecuter exec, Action<T1> a, T1 a1) => exec.InvokeMethod(a, a1);
        public static void InvokeAction<T1, T2>(this IRemoteMethodExecuter exec, Action<T1, T2> a, T1 a1, T2 a2) => exec.InvokeMethod(a, a1, a2);
        public static void InvokeAction<T1, T2, T3>(this IRemoteMethodExecuter exec, Action<T1, T2, T3> a, T1 a1, T2 a2, T3 a3) => exec.InvokeMethod(a, a1, a2, a3);
    }

    /// <summary>An agent the server hosts and keeps up to date.</summary>
    public partial interface IHostedAgent
    {
        void Restart(IHostedAgentContext context);
        void Update(IHostedAgentContext context, byte[] coreAssemblyZip);
        IHostedAgentInfo GetHostedAgentInfo(IHostedAgentContext context);
    }
}
