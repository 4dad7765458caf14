/*
 * Starts a separate sshd on loopback with its own host key, a user recreated for each fixture with
 * a new password, and an RSA key pair. It also builds server rows for each way of signing in,
 * including a wrong password and a wrong passphrase. The tests drive the SSH agent through the
 * agent verb: file operations under both API styles, archives, sign-in, processes, environment,
 * kill and missing paths. The editor tests run through the edit verb. They check that properties
 * round-trip, that the token field has its Generate button, and that the SSH editor keeps only the
 * credentials of the chosen mode. Dispose stops sshd, removes the user and deletes the folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Debian's OpenSSH server on 127.0.0.1 (port PRIVOBEX_TEST_SSH_PORT, default 2222), with its own host key, a
/// throwaway user (a new password each run, and an encrypted RSA key in its authorized keys), and servers whose agent is
/// the SSH agent with each way of signing in. Needs root (it adds the user) and openssh-server.</summary>
public sealed class Sshd : IDisposable
{
    public const string User = "bmhostssh";
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-sshd-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly string Password = Guid.NewGuid().ToString("N");
    public readonly string Data;
    private readonly Process process;

    public Sshd()
    {
        // The port can be overridden by the environment variable and defaults to 2222.
        string port = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_SSH_PORT") ?? "2222";
        // The user is added only if it does not exist yet, but its password is always reset to
        // this run's value.
        Shell($"id -u {User} >/dev/null 2>&1 || useradd -m -s /bin/sh {User}; echo '{User}:{Password}' | chpasswd");
        // The host key has no passphrase. The client RSA key is written in PEM form with
        // passphrase "secret", and its public half becomes the authorized keys. The && chain stops
        // at the first failing step, so Shell throws.
        Shell($"ssh-keygen -q -t ed25519 -N '' -f {Dir}/host_key && ssh-keygen -q -t rsa -b 2048 -m PEM -N secret -f {Dir}/id_rsa && cp {Dir}/id_rsa.pub {Dir}/authorized_keys");
        Directory.CreateDirectory("/run/sshd");
        // StrictModes no lets sshd accept key files in a root-owned temp folder.
        // Keyboard-interactive is turned off, so a wrong password fails through the password
        // method, as the tests' messages expect.
        File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"ListenAddress 127.0.0.1\nPort {port}\nHostKey {Dir}/host_key\nPidFile {Dir}/sshd.pid\n"
            + $"AuthorizedKeysFile {Dir}/authorized_keys\nStrictModes no\nUsePAM no\nPasswordAuthentication yes\nKbdInteractiveAuthentication no\n"
            + "Subsystem sftp /usr/lib/openssh/sftp-server\n");
        // -D keeps sshd in the foreground, so this handle is the daemon itself and Dispose can
        // kill it; -E sends its log to the fixture folder.
        this.process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -E {Dir}/sshd.log -f {Dir}/sshd_config") { UseShellExecute = false });
        // The loop polls every 100 ms for up to 15 seconds and rethrows at once if sshd has
        // already exited.
        for (var until = DateTime.Now.AddSeconds(15); ; Thread.Sleep(100))
        {
            try
            {
                using (new TcpClient("127.0.0.1", int.Parse(port)))
                    break;
            }
            catch (SocketException) when (DateTime.Now < until && !this.process.HasExited)
            {
            }
        }

        // JObject and XElement do the escaping; the extra properties are attributes added to the
        // agent element.
        string Server(int id, string name, params object[] properties) => new JObject
        {
            ["Server_Id"] = id, ["Server_Name"] = name, ["ServerType_Code"] = "S", ["Active_Indicator"] = true,
            ["Agent_Configuration"] = new XElement("Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgent", new XAttribute("Assembly", "BuildMasterExtensions"),
                new XAttribute("AgentHostName", "127.0.0.1"), new XAttribute("Port", port), new XAttribute("UserName", User), properties).ToString()
        }.ToString();
        // Server 2 reads this key file by path, server 3 gets its text pasted in, and server 5
        // uses the same file with the wrong passphrase.
        var key = Path.Combine(Dir, "id_rsa");
        Data = HostRun.Data("{\"Servers\": [" + string.Join(", ",
            Server(1, "ssh", new XAttribute("Password", Password), new XAttribute("AgentTempPath", "/tmp/bmhost-ssh-work")),
            Server(2, "ssh-key", new XAttribute("PrivateKeyFile", key), new XAttribute("PrivateKeyPassPhrase", "secret")),
            Server(3, "ssh-pasted", new XAttribute("PrivateKey", File.ReadAllText(key)), new XAttribute("PrivateKeyPassPhrase", "secret")),
            Server(4, "ssh-wrong-password", new XAttribute("Password", "wrong")),
            Server(5, "ssh-wrong-passphrase", new XAttribute("PrivateKeyFile", key), new XAttribute("PrivateKeyPassPhrase", "wrong"))) + "]}");
    }

    /// <summary>A new folder that the SSH user owns.</summary>
    public string WorkDir()
    {
        // The folder is created by the test process and then handed to the SSH user, so that the
        // agent can write in it.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-ssh-" + Guid.NewGuid().ToString("N"))).FullName;
        Shell($"chown {User} {dir}");
        return dir;
    }

    private static void Shell(string command)
    {
        // The command is wrapped in double quotes with its own quotes escaped; a non-zero exit
        // throws with the command and its code.
        using var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{command}: exit code {p.ExitCode}");
    }

    public void Dispose()
    {
        // Waiting for sshd to exit before userdel runs keeps the user's login ended first;
        // userdel's failure is ignored through || true.
        this.process.Kill();
        this.process.WaitForExit();
        Shell($"userdel -f -r {User} 2>/dev/null || true");
        Directory.Delete(Dir, true);
    }
}

/// <summary>The SSH agent against the local sshd through bmhost's agent verb (with --api sync, the older file operations),
/// and the agent editors through the edit verb.</summary>
public class SshAgentTests : IClassFixture<Sshd>
{
    private readonly Sshd sshd;
    private readonly string dir;

    public SshAgentTests(Sshd sshd)
    {
        this.sshd = sshd;
        // Each test instance gets its own work folder, owned by the SSH user.
        this.dir = sshd.WorkDir();
    }

    private string Agent(string server, params string[] call) => Run(new[] { "--data", sshd.Data, "agent", server }.Concat(call).ToArray());
    private string P(string name) => Path.Combine(dir, name);

    [Theory]
    [InlineData("ssh", "async")]
    [InlineData("ssh-key", "sync")]
    public void FileOperations(string server, string api)
    {
        // Call adds --api, so the two cases cover the async API with a password and the sync API
        // with a key file.
        string Call(params string[] call) => Run(new[] { "--data", sshd.Data, "--api", api, "agent", server }.Concat(call).ToArray());
        Call("mkdir", P("src/sub"));
        Call("write", P("src/a.txt"), "alpha");
        Assert.Equal("alpha", Call("read", P("src/a.txt")));
        Call("copy", P("src/a.txt"), P("src/sub/b.txt"));
        Call("write", P("src/c.txt"), "old");
        // Moving onto the existing c.txt replaces it, which the read that follows shows as
        // "alpha".
        Call("move", P("src/sub/b.txt"), P("src/c.txt"));
        Assert.Equal("alpha", Call("read", P("src/c.txt")));
        // The ** pattern lists everything under dir recursively, src/ itself included.
        Assert.Equal("src/\nsrc/a.txt 5\nsrc/c.txt 5\nsrc/sub/", Call("dir", dir, "**").Replace("\r", ""));

        Call("write", P("src/sub/d.txt"), "delta");
        // Deleting a folder that still holds d.txt removes it and its contents.
        Call("delete", P("src/sub"));
        Call("delete", P("src/a.txt"));
        Assert.Equal("c.txt 5", Call("dir", P("src")));
    }

    [Fact]
    public void ZipAndUnzip()
    {
        Agent("ssh", "mkdir", P("src/sub"));
        Agent("ssh", "write", P("src/sub/a.txt"), "alpha");
        Agent("ssh", "zip", P("src"), P("src.zip"));
        Agent("ssh", "unzip", P("src.zip"), P("out"));
        Assert.Equal("out/sub/\nout/sub/a.txt 5", Agent("ssh", "dir", dir, "out/**").Replace("\r", ""));
        // A missing archive gives an error.
        Assert.StartsWith("error: ", Agent("ssh", "unzip", P("missing.zip"), P("out")));
        // A missing source folder archives nothing, not the files of the login folder.
        Agent("ssh", "write", $"/home/{Sshd.User}/home.txt", "h");
        Assert.StartsWith("error: ", Agent("ssh", "zip", P("missing"), P("home.zip")));
    }

    [Theory]
    [InlineData("ssh", "Ready")]
    [InlineData("ssh-key", "Ready")]
    [InlineData("ssh-pasted", "Ready")]
    [InlineData("ssh-wrong-password", "error: Permission denied (password). (SSH error -18: AUTHENTICATION_FAILED)")]
    [InlineData("ssh-wrong-passphrase", "error: The private key could not be read:")]
    public void SignsInWithAPasswordOrAKey(string server, string expected) => Assert.StartsWith(expected, Agent(server, "status"));

    [Fact]
    public void AWrongPasswordIsRefusedForEveryCall()
    {
        Assert.Equal("error: Permission denied (password). (SSH error -18: AUTHENTICATION_FAILED)", Agent("ssh-wrong-password", "dir", dir));
        Assert.Equal("error: Permission denied (password). (SSH error -18: AUTHENTICATION_FAILED)", Agent("ssh-wrong-password", "run", "true"));
    }

    [Fact]
    public void RunsAProcessWithItsOutputAndExitCode()
    {
        var output = Agent("ssh", "run", "sh", "-c 'echo out; echo err >&2; exit 3'");
        Assert.Contains("out", output.Split('\n'));
        Assert.Contains("stderr: err", output);
        Assert.EndsWith("exit code: 3", output);
        // HOME comes back as the remote user's home, so env reads the remote environment. A
        // variable that is not set gives an empty string, not an error.
        Assert.Equal("/home/" + Sshd.User, Agent("ssh-key", "env", "HOME"));
        Assert.Equal("", Agent("ssh", "env", "NOT_SET_ON_THE_AGENT"));
    }

    [Fact]
    public void KillEndsTheRemoteCommand()
    {
        var sw = Stopwatch.StartNew();
        // Over SSH, kill reports the ended command as a cancelled task after its first output
        // line, not as an exit code.
        Assert.Equal("started\nerror: A task was canceled.", Agent("ssh", "kill", "sh", "-c 'echo started; exec sleep 30'").Replace("\r", ""));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Theory]
    [InlineData("read", "error: No such file.")]
    [InlineData("delete", "error: No such file.")]
    public void AMissingPathIsAnError(string call, string expected) => Assert.StartsWith(expected, Agent("ssh", call, P("missing.txt")));

    [Theory]
    [InlineData("SshAgent", "AgentHostName=h AgentTempPath=/tmp/w Password=p Port=2222 PrivateKey= PrivateKeyFile= PrivateKeyPassPhrase= UserName=u")]
    [InlineData("Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent", "HostName=h IgnoreCertificateErrors=False PortNumber=7 SecurityToken=T UseSsl=True")]
    [InlineData("LegacyTcpAgent", "HostName=h IgnoreCertificateErrors=True PortNumber=7 SecurityToken=T UseSsl=False")]
    [InlineData("SoapAgent", "AgentSecurityToken=T HostName=h PortNumber=7 UseHttps=True")]
    public void EditorsRoundTrip(string type, string properties)
    {
        // Each property is passed as its own argument, and the editor must print them back one per
        // line, unchanged; --html /dev/null discards the rendered form.
        var output = Run(new[] { "edit", type }.Concat(properties.Split(' ')).Concat(new[] { "--html", "/dev/null" }).ToArray());
        Assert.Equal(properties.Replace(' ', '\n'), output.Replace("\r", ""));
    }

    [Theory]
    [InlineData("Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent")]
    [InlineData("LegacyTcpAgent")]
    public void TheTokenFieldHasItsGenerateButton(string type) =>
        Assert.Matches("<label>Security token:</label><div class=\"field\"><input [^>]*><a class=\"button solid grey\" href=\"javascript:__doPostBack\\('[^']+', ''\\)\">Generate</a>", Run("edit", type));

    [Theory]
    [InlineData("PrivateKeyFile=/no/such/key", "", "Warning: Key file /no/such/key could not be found on the BuildMaster server.", "Password=")]
    [InlineData("PrivateKey=K", "", "PrivateKey=K", "Password=")]
    [InlineData("PrivateKey=K", "keyfile", "Critical: Key file name must be specified.", "PrivateKey=")]
    [InlineData("Password=p", "key", "Critical: Private key must be specified.", "Password=")]
    public void TheSshEditorKeepsTheCredentialsOfTheChosenMode(string credential, string mode, string expected, string dropped)
    {
        // With an empty mode nothing is posted, and the editor chooses the mode from the
        // credentials given. The cases: a missing key file gives a warning and clears Password; a
        // pasted key is kept; key-file mode with only a pasted key gives a critical error and
        // clears PrivateKey; key mode with only a password gives a critical error and clears
        // Password.
        var post = mode == "" ? new string[0] : new[] { "--post", "ddlAuthenticationMode=" + mode };
        var output = Run(new[] { "edit", "SshAgent", "UserName=u", "Password=p", credential, "PrivateKeyPassPhrase=pp", "--html", "/dev/null" }.Concat(post).ToArray()).Replace("\r", "").Split('\n');
        Assert.Contains(expected, output);
        Assert.Contains(dropped, output);
    }
}
