/*
 * Test fixtures and tests that drive bmhost's agent verb against agent services running on
 * background threads of the test process itself. AgentServices starts three TCP agent services and
 * writes a store whose servers point at them with matching, wrong or missing tokens. AgentTests
 * then calls each verb through "local" (no agent), the new TCP agent and the legacy TCP agent, and
 * compares what bmhost printed. Because the services share this process, its files and environment
 * variables are what the agent sees. WaitJob is a remote job that records whether it was
 * cancelled.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Three agent services on free loopback ports of this process: without a token, with token T, and one only ever reached with wrong tokens.</summary>
public sealed class AgentServices
{
    /// <summary>
    /// Every service gets this same --bin folder, so the update test can look for committed core
    /// files here whichever agent ran the update.
    /// </summary>
    public readonly string Bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-agent-bin-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Refusing is started with token "T" but is only ever reached with token "X" or with none.
    /// </summary>
    public readonly int Plain, Token, Refusing;
    public readonly string Data;

    public AgentServices()
    {
        Plain = Start(null);
        Token = Start("T");
        Refusing = Start("T");
        // A name starting with "tcp" selects Tcp.TcpAgent and any other name selects
        // LegacyTcpAgent, so "tcp-token" and "tcp-none" are new agents and "legacy-wrong" is a
        // legacy one.
        string Agent(string name, int port, string token, int id) =>
            $"{{\"Server_Id\": {id}, \"Server_Name\": \"{name}\", \"ServerType_Code\": \"S\", \"Active_Indicator\": true, \"Agent_Configuration\": "
            + $"\"<Privobex.BuildMaster.Extensibility.Agents.{(name.StartsWith("tcp") ? "Tcp.TcpAgent" : "LegacyTcp.LegacyTcpAgent")} Assembly=\\\"BuildMasterExtensions\\\" HostName=\\\"127.0.0.1\\\" PortNumber=\\\"{port}\\\"{(token == null ? "" : $" SecurityToken=\\\"{token}\\\"")} />\"}}";
        // Server "local" has no Agent_Configuration, so its calls run directly in bmhost.
        Data = HostRun.Data("{\"Servers\": [{\"Server_Id\": 1, \"Server_Name\": \"local\", \"ServerType_Code\": \"S\", \"Active_Indicator\": true}, "
            + string.Join(", ", Agent("tcp", Plain, null, 2), Agent("legacy", Token, "T", 3), Agent("tcp-token", Token, "T", 4),
                Agent("legacy-wrong", Refusing, "X", 5), Agent("tcp-none", Refusing, null, 6)) + "]}");
    }

    private int Start(string token)
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped again so
        // the service can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var args = new[] { "agent-service", "tcp", "--port", port.ToString(), "--bin", Bin }.Concat(token == null ? new string[0] : new[] { "--token", token }).ToArray();
        // The thread is a background thread so that a service which never returns does not keep
        // the test run alive.
        new Thread(() => Run(args)) { IsBackground = true }.Start();
        // Polls every 50 ms until a connection succeeds, so the service is listening before its
        // port is returned.
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try
            {
                // When 10 s have passed, the exception filter no longer catches the
                // SocketException, and it escapes the constructor.
                using (new TcpClient("127.0.0.1", port))
                    return port;
            }
            catch (SocketException) when (sw.ElapsedMilliseconds < 10000)
            {
            }
        }
    }
}

public class AgentTests : IClassFixture<AgentServices>
{
    private readonly AgentServices services;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder while sharing
    /// the fixture's services.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-agent-" + Guid.NewGuid().ToString("N"))).FullName;

    public AgentTests(AgentServices services) => this.services = services;

    private string Agent(string server, params string[] call) => Run(new[] { "--data", services.Data, "agent", server }.Concat(call).ToArray());
    private string P(string name) => Path.Combine(dir, name);

    [Theory]
    [InlineData("local")]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void FileOperations(string server)
    {
        Agent(server, "mkdir", P("src/sub"));
        Agent(server, "write", P("src/a.txt"), "alpha");
        Assert.Equal("alpha", Agent(server, "read", P("src/a.txt")));
        Agent(server, "copy", P("src/a.txt"), P("src/sub/b.txt"));
        Agent(server, "move", P("src/sub/b.txt"), P("src/c.txt"));
        // A listing line is a name and its size in bytes, and a folder ends in "/"; "\r" is
        // removed so the comparison works with either line ending.
        Assert.Equal("a.txt 5\nc.txt 5\nsub/", Agent(server, "dir", P("src")).Replace("\r", ""));

        Agent(server, "zip", P("src"), P("src.zip"));
        Agent(server, "unzip", P("src.zip"), P("out"));
        // The second argument is a mask under the folder, so the paths come back relative to dir.
        Assert.Equal("out/a.txt 5\nout/c.txt 5\nout/sub/", Agent(server, "dir", dir, "out/**").Replace("\r", ""));

        Agent(server, "delete", P("out"));
        Agent(server, "delete", P("src/a.txt"));
        Assert.False(Directory.Exists(P("out")) || File.Exists(P("src/a.txt")));
    }

    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void RunsAProcessWithItsOutputAndExitCode(string server)
    {
        // Lines written to stderr are printed with a "stderr: " prefix, and the output ends with
        // the exit code.
        var output = Agent(server, "run", "sh", "-c 'echo out; echo err >&2; exit 3'");
        Assert.Contains("out", output.Split('\n'));
        Assert.Contains("stderr: err", output);
        Assert.EndsWith("exit code: 3", output);
    }

    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void KillsARunningProcess(string server)
    {
        var sw = Stopwatch.StartNew();
        var output = Agent(server, "kill", "sh", "-c 'echo started; exec sleep 30'");
        Assert.StartsWith("started", output);
        Assert.EndsWith("exit code: 137", output);
        // Without the kill the command would sleep for 30 s, so an end within 20 s shows that the
        // process was stopped.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void RemoteMethodJobAndEnvironment(string server)
    {
        File.WriteAllText(P("x.txt"), "remote");
        File.WriteAllText(P("y.txt"), "");
        // This variable is set in the test process and is visible to the agent only because the
        // service runs in the same process.
        Environment.SetEnvironmentVariable("BMHOST_AGENT_TEST", "on the agent");
        Assert.Equal("remote", Agent(server, "invoke", "System.IO.File", "ReadAllText", P("x.txt")));
        // GetEnvironmentVariable gives null for an unset variable, and bmhost prints that as an
        // empty string.
        Assert.Equal("", Agent(server, "invoke", "System.Environment", "GetEnvironmentVariable", "BMHOST_AGENT_UNSET"));
        Assert.Equal("x.txt\ny.txt\n2 files", Agent(server, "job", dir).Replace("\r", ""));
        Assert.Equal("on the agent", Agent(server, "env", "BMHOST_AGENT_TEST"));
        Assert.Equal("", Agent(server, "env", "BMHOST_AGENT_UNSET"));
    }

    /// <summary>Cancelling the caller's token cancels the job on the agent, and the task ends.</summary>
    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void CancelsARunningJob(string server)
    {
        // The agents are built directly, so the test can pass its own cancellation token instead
        // of going through bmhost.
        IRemoteJobExecuter agent = server == "tcp" ? new Privobex.BuildMaster.Extensibility.Agents.Tcp.TcpAgent { HostName = "127.0.0.1", PortNumber = services.Plain }
            : new LegacyTcpAgent { HostName = "127.0.0.1", PortNumber = services.Token, SecurityToken = "T" };
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var task = agent.ExecuteJobAsync(new WaitJob { File = P("job.txt") }, cancellation.Token);
        // Wait with a timeout returns false rather than throwing, so this assertion holds only if
        // the job is cancelled and the task faults within 10 s.
        Assert.ThrowsAny<Exception>(() => task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("cancelled", File.ReadAllText(P("job.txt")));
    }

    [Theory]
    [InlineData("tcp", "Ready")]
    [InlineData("tcp-token", "Ready")]
    [InlineData("legacy", "BuildMasterCore 6.0.0.0")]
    public void Status(string server, string expected) => Assert.Equal(expected, Agent(server, "status"));

    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void UpdateCommitsTheCoreAndUnlocks(string server)
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(P("core")).FullName, server + "-core.dll"), "core");
        // The zip is built through "local", so the archive is made in this process before it is
        // sent to the agent being tested.
        Agent("local", "zip", P("core"), P("core.zip"));
        Assert.Equal("updated", Agent(server, "update", P("core.zip")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(services.Bin, server + "-core.dll")));
        // The update must leave no _tmp folder in the bin folder.
        Assert.False(Directory.Exists(Path.Combine(services.Bin, "_tmp")));
        if (server == "tcp")
        {
            Assert.Equal("Ready", Agent(server, "status"));
            Assert.Equal("restarted", Agent(server, "restart"));
        }
    }

    [Theory]
    [InlineData("legacy-wrong")]
    [InlineData("tcp-none")]
    public void AWrongOrMissingTokenIsRefused(string server) =>
        Assert.Equal("error: The connection was closed unexpectedly.", Agent(server, "dir", dir));

    [Theory]
    [InlineData("tcp")]
    [InlineData("legacy")]
    public void AnAgentSideErrorComesBackAsTheError(string server)
    {
        // The agent's exception message comes back as the error, and the next assert shows that
        // the same server still answers calls afterwards.
        Assert.StartsWith("error: Could not find file", Agent(server, "read", P("missing.txt")));
        Assert.Equal("alpha", Agent(server, "invoke", "System.String", "Copy", "alpha"));
    }
}

/// <summary>A job that waits on the agent for 30 s or until it is cancelled, and writes which of them ended it.</summary>
public sealed class WaitJob : RemoteJob
{
    public string File { get; set; }

    public override async Task<object> ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // On cancellation Task.Delay throws, so the finally block writes "cancelled" and the
            // exception reaches the caller; a full 30 s wait writes "waited" and returns 0.
            await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
        }
        finally
        {
            System.IO.File.WriteAllText(this.File, cancellationToken.IsCancellationRequested ? "cancelled" : "waited");
        }
        return 0;
    }

    /// <summary>
    /// Only the file path crosses the wire, and the response is a single Int32.
    /// </summary>
    public override void Serialize(Stream stream) => new BinaryWriter(stream).Write(this.File);
    public override void Deserialize(Stream stream) => this.File = new BinaryReader(stream).ReadString();
    public override void SerializeResponse(Stream stream, object result) => new BinaryWriter(stream).Write((int)result);
    public override object DeserializeResponse(Stream stream) => new BinaryReader(stream).ReadInt32();
}
