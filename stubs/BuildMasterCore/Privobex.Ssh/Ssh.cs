// Small working replacement of the outside SSH library (Privobex.Ssh) that can't be had: only the members the plug-in
// calls, each handed on to SSH.NET (Renci.SshNet). Not the real library. Conventions it keeps for its callers: a missing
// path raises FileNotFoundException, listings leave out "." and "..", creating a directory creates its missing parents
// and keeps an existing one, other SFTP failures raise SftpException and connection failures SshException, with the SFTP
// status and libssh2-style error numbers the agent's messages name.
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Privobex.Ssh
{
    public sealed partial class SshHostAddress
    {
        public SshHostAddress(string hostName, int port)
        {
            this.HostName = hostName;
            this.Port = port;
        }
        public string HostName { get; }
        public int Port { get; }
    }

    /// <summary>A user name with a password, or with a private key (PEM or OpenSSH text) and its pass phrase.</summary>
    public sealed partial class SshCredentials
    {
        private readonly string password, privateKey, passPhrase;

        public SshCredentials(string userName, string password)
        {
            this.UserName = userName;
            this.password = password;
        }
        public SshCredentials(string userName, string privateKey, string passPhrase)
        {
            this.UserName = userName;
            this.privateKey = privateKey;
            this.passPhrase = passPhrase;
        }

        public string UserName { get; }

        /// <summary>SSH.NET's connection settings for the host; no host key is checked.</summary>
        public ConnectionInfo CreateConnectionInfo(SshHostAddress host)
        {
            if (this.privateKey == null)
                return new ConnectionInfo(host.HostName, host.Port, this.UserName, new PasswordAuthenticationMethod(this.UserName, this.password ?? string.Empty));
            PrivateKeyFile key;
            try
            {
                key = new PrivateKeyFile(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(this.privateKey)), string.IsNullOrEmpty(this.passPhrase) ? null : this.passPhrase);
            }
            catch (Exception ex)
            {
                throw new SshException("The private key could not be read: " + ex.Message, -16, ex);
            }
            return new ConnectionInfo(host.HostName, host.Port, this.UserName, new PrivateKeyAuthenticationMethod(this.UserName, key));
        }
    }

    /// <summary>One authenticated SSH connection: commands through its shell, files through an SFTP channel opened on first use.</summary>
    public sealed partial class SshSession : IDisposable
    {
        private readonly SshClient client;
        private readonly Lazy<SftpSession> sftp;

        private SshSession(ConnectionInfo connectionInfo, SshClient client)
        {
            this.client = client;
            this.sftp = new Lazy<SftpSession>(() =>
            {
                var sftpClient = new SftpClient(connectionInfo);
                Errors.Run(sftpClient.Connect, false);
                return new SftpSession(sftpClient);
            });
        }

        public SftpSession Sftp => this.sftp.Value;

        public static async Task<SshSession> ConnectAsync(SshHostAddress host, SshCredentials credentials, CancellationToken cancellationToken)
        {
            var connectionInfo = credentials.CreateConnectionInfo(host);
            var client = new SshClient(connectionInfo);
            try
            {
                // SSH.NET's ConnectAsync connects its socket in a way Mono refuses (address family); Connect works.
                await Task.Run(client.Connect, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                client.Dispose();
                throw Errors.Translate(ex, false);
            }
            return new SshSession(connectionInfo, client);
        }

        /// <summary>Runs the command and collects its output and error lines.</summary>
        public async Task<SshCommandResult> ExecuteCommandAsync(string commandText, CancellationToken cancellationToken)
        {
            var output = new List<string>();
            var error = new List<string>();
            int exitCode = await this.ExecuteCommandAsync(commandText, s => { lock (output) output.Add(s); }, s => { lock (error) error.Add(s); }, cancellationToken).ConfigureAwait(false);
            return new SshCommandResult(exitCode, output, error);
        }

        public Task<int> ExecuteCommandAsync(string commandText, Action<string> output, Action<string> error, CancellationToken cancellationToken) =>
            this.ExecuteCommandAsync(commandText, null, output, error, cancellationToken);

        /// <summary>Runs the command, handing on each output and error line as it comes, and gives its exit code. The variables
        /// are exported in front of the command (OpenSSH takes only the environment requests its AcceptEnv names). Cancelling
        /// signals the remote command and raises OperationCanceledException.</summary>
        public async Task<int> ExecuteCommandAsync(string commandText, IReadOnlyDictionary<string, string> environmentVariables, Action<string> output, Action<string> error, CancellationToken cancellationToken)
        {
            if (environmentVariables?.Count > 0)
                commandText = "export " + string.Join(" ", environmentVariables.Select(v => v.Key + "='" + v.Value.Replace("'", "'\\''") + "'")) + "; " + commandText;

            using var command = this.client.CreateCommand(commandText);
            var run = command.ExecuteAsync(cancellationToken);
            var readers = Task.WhenAll(ReadLines(command.OutputStream, output), ReadLines(command.ExtendedOutputStream, error));
            try
            {
                await run.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw Errors.Translate(ex, false);
            }
            await readers.ConfigureAwait(false);
            return command.ExitStatus ?? -1;
        }

        private static Task ReadLines(Stream stream, Action<string> handler) => Task.Run(async () =>
        {
            using var reader = new StreamReader(stream);
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                handler?.Invoke(line);
        });

        public void Dispose()
        {
            if (this.sftp.IsValueCreated)
                this.sftp.Value.Dispose();
            this.client.Dispose();
        }
    }

    public sealed partial class SshCommandResult
    {
        public SshCommandResult(int exitCode, IEnumerable<string> output, IEnumerable<string> error)
        {
            this.ExitCode = exitCode;
            this.Output = output;
            this.Error = error;
        }
        public int ExitCode { get; }
        public IEnumerable<string> Output { get; }
        public IEnumerable<string> Error { get; }
    }

    /// <summary>The SFTP channel of a session.</summary>
    public sealed partial class SftpSession : IDisposable
    {
        private readonly SftpClient client;

        internal SftpSession(SftpClient client) => this.client = client;

        public Task<SftpFileInfo> GetFileInfoAsync(string path) => Run(() => new SftpFileInfo(this.client.Get(path)));
        public Task<IEnumerable<SftpFileInfo>> ListDirectoryAsync(string path) =>
            Run(() => this.client.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").Select(f => new SftpFileInfo(f)).ToList().AsEnumerable());
        public Task DeleteFileAsync(string path) => Run(() => this.client.DeleteFile(path));
        /// <summary>Removes the directory with its contents.</summary>
        public Task DeleteDirectoryAsync(string path) => Run(() => this.DeleteTree(path));
        /// <summary>With overwrite, an existing target is replaced (the posix-rename extension).</summary>
        public Task RenameAsync(string oldPath, string newPath, bool overwrite) => Run(() => this.client.RenameFile(oldPath, newPath, overwrite));
        /// <summary>Creates the directory and its missing parents; an existing one is kept (as Directory.CreateDirectory does).</summary>
        public Task CreateDirectoryAsync(string path) => Run(() => this.CreateDirectories(path, null));
        public Task CreateDirectoryAsync(string path, PosixFileMode mode) => Run(() => this.CreateDirectories(path, mode));

        public Task SetFileInfoAsync(string path, DateTime? lastWriteTime, PosixFileMode? mode) => Run(() =>
        {
            if (lastWriteTime.HasValue)
                this.client.SetLastWriteTimeUtc(path, lastWriteTime.Value.Kind == DateTimeKind.Local ? lastWriteTime.Value.ToUniversalTime() : lastWriteTime.Value);
            if (mode.HasValue)
                this.client.ChangePermissions(path, mode.Value.ToDigits());
        });

        public Task<Stream> OpenAsync(string path, FileAccess access, FileMode mode) => Run(() => (Stream)this.client.Open(path, mode, access));
        /// <summary>A file the call creates gets the permissions.</summary>
        public Task<Stream> OpenAsync(string path, FileAccess access, FileMode mode, PosixFileMode permissions) => Run(() =>
        {
            bool existed = this.client.Exists(path);
            var stream = this.client.Open(path, mode, access);
            if (!existed)
                this.client.ChangePermissions(path, permissions.ToDigits());
            return (Stream)stream;
        });

        public void Dispose() => this.client.Dispose();

        private void CreateDirectories(string path, PosixFileMode? mode)
        {
            path = path.TrimEnd('/');
            if (path.Length == 0 || this.client.Exists(path))
                return;
            int slash = path.LastIndexOf('/');
            if (slash > 0)
                this.CreateDirectories(path.Substring(0, slash), mode);
            this.client.CreateDirectory(path);
            if (mode.HasValue)
                this.client.ChangePermissions(path, mode.Value.ToDigits());
        }

        private void DeleteTree(string path)
        {
            foreach (var entry in this.client.ListDirectory(path).Where(f => f.Name != "." && f.Name != ".."))
            {
                if (entry.IsDirectory)
                    this.DeleteTree(entry.FullName);
                else
                    this.client.DeleteFile(entry.FullName);
            }
            this.client.DeleteDirectory(path);
        }

        private static Task Run(Action action) => Run(() => { action(); return true; });
        private static Task<T> Run<T>(Func<T> f)
        {
            try
            {
                return Task.FromResult(f());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(Errors.Translate(ex, true));
            }
        }
    }

    public sealed partial class SftpFileInfo
    {
        internal SftpFileInfo(ISftpFile file)
        {
            this.FullName = file.FullName;
            this.IsDirectory = file.IsDirectory;
            this.IsRegularFile = file.IsRegularFile;
            this.ModifiedTime = file.LastWriteTimeUtc;
            this.Size = file.Length;
        }
        public string FullName { get; }
        public bool IsDirectory { get; }
        public bool IsRegularFile { get; }
        public DateTime ModifiedTime { get; }
        public long Size { get; }
    }

    /// <summary>POSIX permission bits, e.g. 0644 (420).</summary>
    public readonly partial struct PosixFileMode
    {
        public PosixFileMode(int mode) => this.Mode = mode;
        public int Mode { get; }
        /// <summary>The mode whose octal digits are written as the decimal number: 644 is 0644.</summary>
        public static PosixFileMode FromDecimal(int digits) => new(Convert.ToInt32(digits.ToString(), 8));
        /// <summary>SSH.NET takes permissions as the octal digits in a decimal number.</summary>
        internal short ToDigits() => short.Parse(Convert.ToString(this.Mode & 511, 8));
    }

    public partial class SshException : Exception
    {
        public SshException(string message, int sshErrorCode, Exception innerException = null) : base(message, innerException) => this.SshErrorCode = sshErrorCode;
        public int SshErrorCode { get; }
    }

    public partial class SftpException : Exception
    {
        public SftpException(string message, int sftpErrorCode, Exception innerException = null) : base(message, innerException) => this.SftpErrorCode = sftpErrorCode;
        public int SftpErrorCode { get; }
    }

    internal static class Errors
    {
        public static void Run(Action action, bool sftp)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                throw Translate(ex, sftp);
            }
        }

        /// <summary>SSH.NET's exceptions as this library's: SFTP status codes (2 no such file, 3 permission denied, 4
        /// failure) and libssh2's error numbers (-9 timeout, -13 disconnected, -18 authentication failed).</summary>
        public static Exception Translate(Exception ex, bool sftp) => ex switch
        {
            SftpPathNotFoundException => new FileNotFoundException(ex.Message, ex),
            SftpPermissionDeniedException => new SftpException(ex.Message, 3, ex),
            SshAuthenticationException => new SshException(ex.Message, -18, ex),
            SshOperationTimeoutException => new SshException(ex.Message, -9, ex),
            SshConnectionException => new SshException(ex.Message, -13, ex),
            Renci.SshNet.Common.SshException when sftp => new SftpException(ex.Message, 4, ex),
            Renci.SshNet.Common.SshException => new SshException(ex.Message, 0, ex),
            _ => ex
        };
    }
}
