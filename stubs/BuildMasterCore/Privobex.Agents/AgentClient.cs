// Plain stand-in of the host's agent library client (Privobex.Agents): not the real one. The new agent program is not
// rebuilt: the client reaches the TCP agent program's stand-in (bmhost agent-service tcp) through the plug-in's own
// LegacyTcpAgent, with the endpoint's encryption key (in hex) as the security token. Isolated processes and the
// agent's user sign-in are not stood in.
using System.IO;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.Agents
{
    public sealed partial class AgentEndpoint
    {
        public AgentEndpoint(string hostName, int port, byte[] encryptionKey = null)
        {
            this.HostName = hostName;
            this.Port = port;
            this.EncryptionKey = encryptionKey;
        }

        public string HostName { get; }
        public int Port { get; }
        public byte[] EncryptionKey { get; }

        public static string FormatEncryptionKey(byte[] key) => key == null ? null : BitConverter.ToString(key).Replace("-", string.Empty);
        public override string ToString() => this.HostName + ":" + this.Port;
    }

    public enum AgentConnectionError
    {
        Timeout,
        ProcessingError,
        Refused
    }

    public sealed partial class AgentConnectionException : Exception
    {
        public AgentConnectionException(AgentConnectionError reason, string message, Exception innerException = null)
            : base(message, innerException) => this.Reason = reason;

        public AgentConnectionError Reason { get; }
    }

    /// <summary>A client of the agent at an endpoint: methods, processes and jobs on that machine.</summary>
    public sealed partial class PrivobexAgentClient : IRemoteMethodExecuter, IDisposable
    {
        private BuildMasterAgent agent;

        public PrivobexAgentClient(AgentEndpoint endpoint) => this.Endpoint = endpoint;

        public AgentEndpoint Endpoint { get; }
        public int? ProtocolVersion { get; private set; }
        public bool IsConnected => this.agent != null;
        internal IFileOperationsExecuter FileOps => this.Agent.GetService<IFileOperationsExecuter>();
        private BuildMasterAgent Agent => this.agent ?? throw new InvalidOperationException("The client is not connected.");

        /// <summary>Opens a new connection and asks the agent for its machine name. A closed port throws SocketException;
        /// an agent that closes the connection (a wrong key) or does not answer throws AgentConnectionException.</summary>
        public async Task ConnectAsync(bool isolated, string userName, SecureString password)
        {
            this.Dispose();
            var agent = (BuildMasterAgent)Persistence.DeserializeFromPersistedObjectXml(new XElement(
                "Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.LegacyTcpAgent",
                new XAttribute("Assembly", "BuildMasterExtensions"),
                new XAttribute("HostName", this.Endpoint.HostName),
                new XAttribute("PortNumber", this.Endpoint.Port),
                this.Endpoint.EncryptionKey == null ? null : new XAttribute("SecurityToken", AgentEndpoint.FormatEncryptionKey(this.Endpoint.EncryptionKey))
            ).ToString());
            try
            {
                await Task.Run(() => agent.GetService<IRemoteMethodExecuter>().InvokeMethodAsync(typeof(Environment).GetProperty(nameof(Environment.MachineName)).GetGetMethod(), null, new object[0])).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                agent.Dispose();
                throw new AgentConnectionException(ex is TimeoutException ? AgentConnectionError.Timeout : AgentConnectionError.Refused, $"The agent at {this.Endpoint} did not accept the connection: {ex.Message}", ex);
            }
            this.agent = agent;
            this.ProtocolVersion = (int)agent.GetType().Assembly.GetType("Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgentClientBase")
                .GetField("ProtocolVersion", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => this.Agent.GetService<IRemoteProcessExecuter>().CreateProcess(startInfo);
        public Task<object> ExecuteJobAsync(RemoteJob job) => this.Agent.GetService<IRemoteJobExecuter>().ExecuteJobAsync(job, CancellationToken.None);
        public Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters) => this.Agent.GetService<IRemoteMethodExecuter>().InvokeMethodAsync(method, instance, parameters);

        public void Dispose()
        {
            this.agent?.Dispose();
            this.agent = null;
        }
    }

    /// <summary>The file operations of the agent a client is connected to.</summary>
    public sealed partial class RemoteFileOperationsExecuter : IFileOperationsExecuter
    {
        private readonly PrivobexAgentClient client;

        public RemoteFileOperationsExecuter(PrivobexAgentClient client) => this.client = client;

        private IFileOperationsExecuter Ops => this.client.FileOps;
        public char DirectorySeparator => this.Ops.DirectorySeparator;
        public string NewLine => this.Ops.NewLine;
        public string CombinePath(string path1, string path2) => this.Ops.CombinePath(path1, path2);
        public Task<string> GetBaseWorkingDirectoryAsync() => this.Ops.GetBaseWorkingDirectoryAsync();
        public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess) => this.Ops.OpenFileAsync(path, fileMode, fileAccess);
        public Task ClearDirectoryAsync(string path) => this.Ops.ClearDirectoryAsync(path);
        public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite) => this.Ops.CopyFileAsync(sourcePath, targetPath, overwrite);
        public Task CreateDirectoryAsync(string path) => this.Ops.CreateDirectoryAsync(path);
        public Task CreateZipFileAsync(string sourcePath, string targetFileName) => this.Ops.CreateZipFileAsync(sourcePath, targetFileName);
        public Task DeleteDirectoriesAsync(string[] directoryNames) => this.Ops.DeleteDirectoriesAsync(directoryNames);
        public Task DeleteFilesAsync(string[] fileNames) => this.Ops.DeleteFilesAsync(fileNames);
        public Task<bool> DirectoryExistsAsync(string path) => this.Ops.DirectoryExistsAsync(path);
#pragma warning disable 612
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite) => this.Ops.ExtractZipFileAsync(sourceFileName, targetPath, overwrite);
#pragma warning restore 612
        public Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options) => this.Ops.ExtractZipFileAsync(sourceFileName, targetPath, options);
        public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory) =>
            this.Ops.FileCopyBatchAsync(sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory);
        public Task<bool> FileExistsAsync(string path) => this.Ops.FileExistsAsync(path);
        public Task<FileAttributes> GetAttributesAsync(string path) => this.Ops.GetAttributesAsync(path);
        public Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path) => this.Ops.GetDirectoryInfoAsync(path);
        public Task<SlimFileInfo> GetFileInfoAsync(string path) => this.Ops.GetFileInfoAsync(path);
        public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask) => this.Ops.GetFileSystemInfosAsync(path, mask);
        public Task MoveDirectoryAsync(string sourceDirName, string destDirName) => this.Ops.MoveDirectoryAsync(sourceDirName, destDirName);
        public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite) => this.Ops.MoveFileAsync(sourceFileName, targetFileName, overwrite);
        public Task SetAttributesAsync(string path, FileAttributes fileAttributes) => this.Ops.SetAttributesAsync(path, fileAttributes);
        public Task SetLastWriteTimeAsync(string path, DateTime lastModified) => this.Ops.SetLastWriteTimeAsync(path, lastModified);
    }
}
