using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Serialization;
using Privobex.Ssh;
using Renci.SshNet;
using Sync = Privobex.BuildMaster.Extensibility.Agents.Synchronous;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    /// <summary>
    /// A server reached over SSH: files through SFTP and the shell (SshFileOperationsExecuter on a session of its own, or
    /// the older SshFileOperations on SSH.NET clients), processes through the shell (SshRemoteProcess on sessions of the
    /// pool). A key file wins over a pasted key, and the password is used when neither is set.
    /// </summary>
    [DisplayName("SSH Agent")]
    [Description("A server that BuildMaster reaches over SSH: files over SFTP, commands and processes through the shell.")]
    [CustomEditor(typeof(SshAgentEditor))]
    public sealed class SshAgent : AgentBase, IRemoteProcessExecuter
    {
        // At least 2: open file streams may hold one fewer connection than the pool allows.
        private const int MaxConnections = 4;

        private readonly object connectLock = new object();
        private readonly Lazy<SshConnectionPool> pool;
        private SshSession fileSession;
        private SftpClient sftp;
        private SshClient ssh;

        public SshAgent()
        {
            this.Port = 22;
            this.pool = new Lazy<SshConnectionPool>(() => new SshConnectionPool(MaxConnections, this.GetHostAddress, this.GetCredentials));
        }

        [Persistent]
        public string AgentHostName { get; set; }
        [Persistent]
        public int Port { get; set; }
        [Persistent]
        public string UserName { get; set; }
        [Persistent]
        public string Password { get; set; }
        [Persistent]
        public string AgentTempPath { get; set; }
        [Persistent]
        public string PrivateKeyFile { get; set; }
        [Persistent]
        public string PrivateKey { get; set; }
        [Persistent]
        public string PrivateKeyPassPhrase { get; set; }

        internal SftpClient Sftp
        {
            get
            {
                lock (this.connectLock)
                    return this.sftp ??= Connect(new SftpClient(this.GetConnectionInfo()));
            }
        }
        internal SshClient Ssh
        {
            get
            {
                lock (this.connectLock)
                    return this.ssh ??= Connect(new SshClient(this.GetConnectionInfo()));
            }
        }

        /// <summary>
        /// The argument single-quoted for a POSIX shell (it's becomes 'it'\''s); null or empty gives nothing, so that
        /// "cd -- " goes to the home directory.
        /// </summary>
        internal static string EscapeArg(string arg) => string.IsNullOrEmpty(arg) ? string.Empty : "'" + arg.Replace("'", "'\\''") + "'";

        /// <summary>Runs the call on a session of the pool and gives the session back.</summary>
        internal async Task<T> RunAsync<T>(Func<SshSession, Task<T>> runAsync, CancellationToken cancellationToken)
        {
            using (var connection = await this.pool.Value.ConnectAsync(cancellationToken).ConfigureAwait(false))
                return await connection.RunAsync(runAsync).ConfigureAwait(false);
        }

        public override AgentDescription GetAgentDescription() => new AgentDescription($"ssh://{this.UserName}@{this.AgentHostName}:{this.Port}", true);

        /// <summary>Ready once a session can be opened; a failure to connect or sign in is thrown.</summary>
        protected override string GetAgentStatusInternal(IHostedAgentContext context)
        {
            using (this.pool.Value.ConnectAsync(CancellationToken.None).GetAwaiter().GetResult())
                return ServerStatus.Ready;
        }

        protected override TService GetAgentServiceInternal<TService>()
        {
            if (typeof(TService) == typeof(Sync.IFileOperationsExecuter))
                return new SshFileOperations(this) as TService;
            if (typeof(TService) == typeof(IFileOperationsExecuter) || typeof(TService) == typeof(ILinuxFileOperationsExecuter))
            {
                lock (this.connectLock)
                    this.fileSession ??= this.ConnectSession();
                return new SshFileOperationsExecuter(this.fileSession, this.AgentTempPath) as TService;
            }
            return this as TService;
        }

        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo) => new SshRemoteProcess(this, startInfo);

        /// <summary>The variable as the SSH user's shell has it, or null when it is not set.</summary>
        async Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            string value = null;
            int exitCode = await this.RunAsync(session => session.ExecuteCommandAsync("printenv " + EscapeArg(name), s => value ??= s, null, CancellationToken.None), CancellationToken.None).ConfigureAwait(false);
            return exitCode == 0 ? value : null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.fileSession?.Dispose();
                if (this.pool.IsValueCreated)
                    this.pool.Value.Dispose();
                this.sftp?.Dispose();
                this.ssh?.Dispose();
            }
            base.Dispose(disposing);
        }

        private SshHostAddress GetHostAddress() => new SshHostAddress(this.AgentHostName, this.Port);

        private SshCredentials GetCredentials()
        {
            var key = !string.IsNullOrEmpty(this.PrivateKeyFile) ? File.ReadAllText(this.PrivateKeyFile) : this.PrivateKey;
            return string.IsNullOrEmpty(key) ? new SshCredentials(this.UserName, this.Password) : new SshCredentials(this.UserName, key, this.PrivateKeyPassPhrase);
        }

        /// <summary>A session of its own for the file operations, which keep it (a pooled one would have to go back to the pool).</summary>
        private SshSession ConnectSession()
        {
            try
            {
                return SshSession.ConnectAsync(this.GetHostAddress(), this.GetCredentials(), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Privobex.Ssh.SshException ex)
            {
                throw new SshAgentException(ex);
            }
        }

        private ConnectionInfo GetConnectionInfo() => this.GetCredentials().CreateConnectionInfo(this.GetHostAddress());

        private static TClient Connect<TClient>(TClient client) where TClient : BaseClient
        {
            client.Connect();
            return client;
        }
    }
}
