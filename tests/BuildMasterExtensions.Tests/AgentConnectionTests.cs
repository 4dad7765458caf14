/*
 * Starts agent services on loopback ports and runs bmhost's agent verb against a store of TCP and
 * PowerShell servers, checking file, method, job and process calls, restarts, refused connections
 * and which WSMan address a server uses. xUnit builds the fixture once for the class, so every
 * test shares its ports and Data, while each test instance gets its own temp directory. The
 * restart test does not use the fixture's agents: it starts the agent program as a separate mono
 * process on a fresh port, so that it can kill it and bring it back.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Two TCP agent services with the key of the new TCP agent on free loopback ports of this process (one only ever reached
/// with a wrong key: connections are pooled by host and port), and the servers of the new agents.</summary>
public sealed class AgentConnectionServices
{
    /// <summary>
    /// The TCP agent's EncryptionKey gets this base64 text as it is, while the agent service gets
    /// the same bytes as hex through Token.
    /// </summary>
    public const string Key = "AAECAwQFBgcICQoLDA0ODw==";
    /// <summary>
    /// Field initializers run before the constructor body, so both ports are known when the
    /// services start.
    /// </summary>
    public readonly int Port = FreePort(), Refusing = FreePort();
    public readonly string Data;

    public AgentConnectionServices()
    {
        // Each service runs on a background thread so it cannot keep the test process alive.
        // WaitForPort blocks until it accepts connections, so Data is built only once both
        // services listen. Both services get the same Token, so server 2 fails only because of its
        // own EncryptionKey.
        foreach (var port in new[] { Port, Refusing })
        {
            new Thread(() => Run("agent-service", "tcp", "--port", port.ToString(), "--token", Token)) { IsBackground = true }.Start();
            WaitForPort(port);
        }
        // Servers 1 and 2 are TCP agents at Port and Refusing. Servers 3 to 5 are PowerShell
        // agents that open no port here; they differ in server name and in whether a WSManUrl is
        // given.
        Data = HostRun.Data("{\"Servers\": [" + string.Join(", ",
            Server(1, "tcp", $"TcpAgent HostName=\\\"127.0.0.1\\\" Port=\\\"{Port}\\\" EncryptionKey=\\\"{Key}\\\""),
            Server(2, "tcp-wrong-key", $"TcpAgent HostName=\\\"127.0.0.1\\\" Port=\\\"{Refusing}\\\" EncryptionKey=\\\"AAAA\\\""),
            Server(3, "powershell", "PowerShell.PowerShellAgent ServerName=\\\"localhost\\\""),
            Server(4, "powershell-far", "PowerShell.PowerShellAgent ServerName=\\\"far.example\\\""),
            Server(5, "powershell-url", "PowerShell.PowerShellAgent ServerName=\\\"far.example\\\" WSManUrl=\\\"https://127.0.0.1:5986/wsman\\\"")) + "]}");
    }

    /// <summary>The key in hex: the agent service's token.</summary>
    public static string Token => BitConverter.ToString(Convert.FromBase64String(Key)).Replace("-", "");

    /// <summary>
    /// Builds one active server row whose agent element is the agents namespace followed by agent,
    /// which supplies the type name and its attributes. Quotes are escaped twice because the XML
    /// sits in a JSON string inside a C# string. For example, Server(2, "tcp-wrong-key", ...) gives
    /// "Server_Id": 2 and "Server_Name": "tcp-wrong-key".
    /// </summary>
    public static string Server(int id, string name, string agent) =>
        $"{{\"Server_Id\": {id}, \"Server_Name\": \"{name}\", \"ServerType_Code\": \"S\", \"Active_Indicator\": true, "
        + $"\"Agent_Configuration\": \"<Privobex.BuildMaster.Extensibility.Agents.{agent} Assembly=\\\"BuildMasterExtensions\\\" />\"}}";

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped at once
    /// so that a service can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tries a connection every 50 ms. While less than 20 s have passed, the filter swallows the
    /// SocketException; after that it no longer matches, and the exception reaches the caller and
    /// fails the test. The sleep alone caps this at about 400 tries. A connection that succeeds is
    /// disposed at once and ends the wait.
    /// </summary>
    public static void WaitForPort(int port)
    {
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return;
            }
            catch (SocketException) when (sw.ElapsedMilliseconds < 20000)
            {
            }
        }
    }
}

public class AgentConnectionTests : IClassFixture<AgentConnectionServices>
{
    private readonly AgentConnectionServices services;
    /// <summary>
    /// A GUID-named directory per test instance means the job and dir results see only this test's
    /// files.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-conn-" + Guid.NewGuid().ToString("N"))).FullName;

    public AgentConnectionTests(AgentConnectionServices services) => this.services = services;

    /// <summary>
    /// Puts --data and the agent verb with the server's name in front of the call's own words, and
    /// returns bmhost's output.
    /// </summary>
    private string Agent(string server, params string[] call) => Run(new[] { "--data", services.Data, "agent", server }.Concat(call).ToArray());

    [Theory]
    [InlineData("tcp")]
    [InlineData("powershell")]
    public void HandsOutTheServersFilesProcessesMethodsAndJobs(string server)
    {
        var file = Path.Combine(dir, "a.txt");
        Agent(server, "write", file, "alpha");
        Assert.Equal("alpha", Agent(server, "read", file));
        Assert.Equal("alpha", Agent(server, "invoke", "System.IO.File", "ReadAllText", file));
        // The job lists dir, which holds only a.txt, followed by a count line. Removing "\r" makes
        // the check independent of line endings.
        Assert.Equal("a.txt\n1 files", Agent(server, "job", dir).Replace("\r", ""));
        // sh prints "out" to stdout and "err" to stderr, then exits with 3. The output must carry
        // both streams and end with that exit code.
        var output = Agent(server, "run", "sh", "-c 'echo out; echo err >&2; exit 3'");
        Assert.Contains("out", output.Split('\n'));
        Assert.Contains("stderr: err", output);
        Assert.EndsWith("exit code: 3", output);
    }

    [Theory]
    [InlineData("tcp")]
    [InlineData("powershell")]
    public void RestartsTheServer(string server) => Assert.Equal("restarted", Agent(server, "restart"));

    /// <summary>The agent goes down when the restart's grace period is over and comes back 3 s later: the restart returns only then.</summary>
    [Fact]
    public async Task WaitsUntilTheRestartedAgentAnswersAgain()
    {
        // Uses a port of its own because this agent gets killed, which the fixture's agents must
        // not be.
        int port = AgentConnectionServices.FreePort();
        var data = HostRun.Data("{\"Servers\": [" + AgentConnectionServices.Server(1, "tcp", $"TcpAgent HostName=\\\"127.0.0.1\\\" Port=\\\"{port}\\\" EncryptionKey=\\\"{AgentConnectionServices.Key}\\\"") + "]}");
        // StartAgentProgram sets this when the first process writes a stderr line starting with
        // "InitiateShutdown:".
        var restartTaken = new ManualResetEventSlim();
        var first = StartAgentProgram(port, restartTaken);
        Process second = null;
        try
        {
            var sw = Stopwatch.StartNew();
            // The restart runs on a pool thread so the test can kill the agent and start it again
            // while the call is still waiting.
            var restart = Task.Run(() => Run("--data", data, "agent", "tcp", "restart", "1"));
            Assert.True(restartTaken.Wait(20000));
            // As on Windows, the machine goes down after the restart's grace period (1 s), once the agent has answered.
            Thread.Sleep(1000);
            first.Kill();
            // Waiting for the exit releases the port before the 3 s pause, so the second process
            // can bind the same port.
            first.WaitForExit();
            Thread.Sleep(3000);
            second = StartAgentProgram(port, null);
            // The result is awaited only after the second agent listens. The assertion on sw then
            // shows that the call lasted at least through the 3 s pause.
            Assert.Equal("restarted", await restart);
            Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(3));
        }
        finally
        {
            // Cleanup runs in finally so a failed assertion leaves no agent process behind. first
            // may already have been killed.
            if (!first.HasExited)
                first.Kill();
            second?.Kill();
        }
    }

    /// <summary>
    /// Format puts the Refusing port into {0}. The second message has no placeholder and passes
    /// through unchanged.
    /// </summary>
    [Theory]
    [InlineData("tcp-wrong-key", "error: The agent at 127.0.0.1:{0} did not accept the connection: The connection was closed unexpectedly.")]
    [InlineData("powershell-far", "error: PowerShell remoting to far.example is not available: this stand-in serves only this machine.")]
    public void AConnectionTheAgentRefusesIsAnError(string server, string expected) =>
        Assert.Equal(string.Format(expected, services.Refusing), Agent(server, "dir", dir));

    [Fact]
    public void AWSManUrlTakesPrecedenceOverTheServerName()
    {
        // status reports the WSMan address the agent uses. If WSManUrl is set, that address is
        // used even for a server name that is otherwise refused. Without it, the address is built
        // from the server name on port 5985.
        Assert.Equal("https://127.0.0.1:5986/wsman", Agent("powershell-url", "status"));
        Assert.Equal("exit code: 0", Agent("powershell-url", "run", "true"));
        Assert.Equal("http://far.example:5985/wsman", Agent("powershell-far", "status"));
    }

    /// <summary>The agent program (bmhost agent-service) as a process of its own; the restart it takes shows on its standard error.</summary>
    private static Process StartAgentProgram(int port, ManualResetEventSlim restartTaken)
    {
        // Expects bmhost.exe beside the test assembly and runs it under mono. Output is redirected
        // so the handler below can read stderr.
        var bmhost = Path.Combine(Path.GetDirectoryName(typeof(HostRun).Assembly.Location), "bmhost.exe");
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{bmhost}\" agent-service tcp --port {port} --token {AgentConnectionServices.Token}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // The handler is attached before BeginErrorReadLine so that no line is missed.
        // restartTaken is null for the second process, hence ?.Set.
        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data?.StartsWith("InitiateShutdown:") == true)
                restartTaken?.Set();
        };
        process.BeginErrorReadLine();
        // Stdout is read asynchronously and ignored, which keeps its redirected pipe drained.
        process.BeginOutputReadLine();
        AgentConnectionServices.WaitForPort(port);
        return process;
    }
}
