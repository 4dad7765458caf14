/*
 * Starts one SOAP agent service per test class in a background thread of this process, on a free
 * loopback port. The tests then drive it through the agent verb, using the server rows in Data.
 * They check status, file and archive calls, running and killing processes, remote invoke, job,
 * environment and update, and that a wrong or missing token is refused. The service and its Bin
 * folder are shared through the class fixture, while each test instance works in its own temp
 * folder.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>The SOAP agent service with token T on a free loopback port of this process, and servers whose SoapAgent reaches it with token T, a wrong one and none.</summary>
public sealed class SoapAgentService
{
    public readonly string Bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-soap-bin-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly string Data;

    public SoapAgentService()
    {
        // Binding port 0 lets the system pick a free port; the listener is stopped so that the
        // service can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The thread is a background thread so that the blocking service run does not keep the
        // test process alive.
        new Thread(() => Run("agent-service", "soap", "--port", port.ToString(), "--token", "T", "--bin", Bin)) { IsBackground = true }.Start();
        // The loop polls every 50 ms until a connection succeeds. After 10 seconds the exception
        // filter stops catching, so the SocketException escapes and the fixture fails.
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    break;
            }
            catch (SocketException) when (sw.ElapsedMilliseconds < 10000)
            {
            }
        }
        // The agent XML is embedded as a JSON string, hence the escaped quotes. A null token
        // leaves out AgentSecurityToken altogether.
        string Agent(int id, string name, string token) =>
            $"{{\"Server_Id\": {id}, \"Server_Name\": \"{name}\", \"ServerType_Code\": \"S\", \"Active_Indicator\": true, \"Agent_Configuration\": "
            + $"\"<Privobex.BuildMaster.Extensibility.Agents.Soap.SoapAgent Assembly=\\\"BuildMasterExtensions\\\" HostName=\\\"127.0.0.1\\\" PortNumber=\\\"{port}\\\"{(token == null ? "" : $" AgentSecurityToken=\\\"{token}\\\"")} />\"}}";
        // Server 1 has the service's token T, server 2 the wrong token X, and server 3 none.
        Data = HostRun.Data("{\"Servers\": [" + string.Join(", ", Agent(1, "soap", "T"), Agent(2, "soap-wrong", "X"), Agent(3, "soap-none", null)) + "]}");
    }
}

public class SoapAgentTests : IClassFixture<SoapAgentService>
{
    private readonly SoapAgentService service;
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bmhost-soap-" + Guid.NewGuid().ToString("N"))).FullName;

    public SoapAgentTests(SoapAgentService service) => this.service = service;

    private string Agent(string server, params string[] call) => Run(new[] { "--data", service.Data, "agent", server }.Concat(call).ToArray());
    private string P(string name) => Path.Combine(dir, name);

    [Fact]
    public void StatusIsTheHostedAgentsCoreVersion() => Assert.Equal("BuildMasterCore 6.0.0.0", Agent("soap", "status"));

    [Fact]
    public void FileOperations()
    {
        Agent("soap", "mkdir", P("src/sub"));
        Agent("soap", "write", P("src/a.txt"), "alpha");
        Assert.Equal("alpha", Agent("soap", "read", P("src/a.txt")));
        Agent("soap", "copy", P("src/a.txt"), P("src/sub/b.txt"));
        Agent("soap", "move", P("src/sub/b.txt"), P("src/c.txt"));
        // Files are listed with their size and folders with a trailing slash. Carriage returns are
        // stripped so the comparison does not depend on line endings.
        Assert.Equal("a.txt 5\nc.txt 5\nsub/", Agent("soap", "dir", P("src")).Replace("\r", ""));

        Agent("soap", "zip", P("src"), P("src.zip"));
        Agent("soap", "unzip", P("src.zip"), P("out"));
        // Given a root and a glob, dir lists the matches by path relative to that root.
        Assert.Equal("out/a.txt 5\nout/c.txt 5\nout/sub/", Agent("soap", "dir", dir, "out/**").Replace("\r", ""));

        Agent("soap", "delete", P("out"));
        Agent("soap", "delete", P("src/a.txt"));
        // The service runs on this machine, so the local file system shows whether the deletes
        // took effect.
        Assert.False(Directory.Exists(P("out")) || File.Exists(P("src/a.txt")));
    }

    [Fact]
    public void RunsACommandLineWithItsOutputAndExitCode()
    {
        var output = Agent("soap", "run", "sh", "-c 'echo out; echo err >&2; exit 3'");
        Assert.Contains("out", output.Split('\n'));
        // Standard error lines come back prefixed with "stderr: ", and the exit code comes last.
        Assert.Contains("stderr: err", output);
        Assert.EndsWith("exit code: 3", output);
    }

    [Fact]
    public void KillsARunningCommandLine()
    {
        var sw = Stopwatch.StartNew();
        var output = Agent("soap", "kill", "sh", "-c 'echo started; exec sleep 30'");
        Assert.StartsWith("started", output);
        Assert.EndsWith("exit code: 137", output);
        // The command would sleep for 30 seconds, so finishing within 20 shows that kill ended it.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void RemoteMethodJobAndEnvironment()
    {
        File.WriteAllText(P("x.txt"), "remote");
        File.WriteAllText(P("y.txt"), "");
        // The variable is set in this process, which also hosts the service, so env reads it back
        // from the agent's own environment.
        Environment.SetEnvironmentVariable("BMHOST_SOAP_TEST", "on the agent");
        Assert.Equal("remote", Agent("soap", "invoke", "System.IO.File", "ReadAllText", P("x.txt")));
        Assert.Equal("x.txt\ny.txt\n2 files", Agent("soap", "job", dir).Replace("\r", ""));
        Assert.Equal("on the agent", Agent("soap", "env", "BMHOST_SOAP_TEST"));
    }

    [Fact]
    public void UpdateCommitsTheCore()
    {
        // The update archive holds one file, soap-core.dll; afterwards that file must be in Bin
        // and the _tmp folder must be gone.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(P("core")).FullName, "soap-core.dll"), "core");
        Agent("soap", "zip", P("core"), P("core.zip"));
        Assert.Equal("updated", Agent("soap", "update", P("core.zip")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(service.Bin, "soap-core.dll")));
        Assert.False(Directory.Exists(Path.Combine(service.Bin, "_tmp")));
    }

    [Theory]
    [InlineData("soap-wrong")]
    [InlineData("soap-none")]
    public void AWrongOrMissingTokenIsRefused(string server) => Assert.Equal("error: Invalid security token.", Agent(server, "dir", dir));

    [Fact]
    public void AnAgentSideErrorComesBackAsTheError()
    {
        // The agent's exception message comes back after "error: ", for a plain read and for a
        // reflected call alike.
        Assert.StartsWith("error: Could not find file", Agent("soap", "read", P("missing.txt")));
        Assert.StartsWith("error: Could not find file", Agent("soap", "invoke", "System.IO.File", "ReadAllText", P("missing.txt")));
    }
}
