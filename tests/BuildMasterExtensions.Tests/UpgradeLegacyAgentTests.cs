using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.Serialization;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Two agent services of this process on free loopback ports: the legacy TCP agent (token T) and the new TCP agent
/// (the hex of <see cref="Key"/>), and a store with a server of each, a server group, and a legacy agent nobody serves.</summary>
public sealed class UpgradeLegacyAgentServices
{
    public const string Key = "EBESExQVFhcYGRobHB0eHw==";
    public readonly int Legacy = AgentConnectionServices.FreePort(), New = AgentConnectionServices.FreePort();
    public readonly string LegacyAgent;
    public readonly string Store;

    public UpgradeLegacyAgentServices()
    {
        string newToken = BitConverter.ToString(Convert.FromBase64String(Key)).Replace("-", "");
        foreach (var (port, token) in new[] { (Legacy, "T"), (New, newToken) })
        {
            new Thread(() => Run("agent-service", "tcp", "--port", port.ToString(), "--token", token)) { IsBackground = true }.Start();
            AgentConnectionServices.WaitForPort(port);
        }
        LegacyAgent = $"<Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.LegacyTcpAgent Assembly=\"BuildMasterExtensions\" HostName=\"127.0.0.1\" PortNumber=\"{Legacy}\" SecurityToken=\"T\" />";
        Store = new JObject
        {
            ["Servers"] = new JArray(
                Server(1, "legacy", "S", LegacyAgent),
                Server(2, "tcp", "S", $"<Privobex.BuildMaster.Extensibility.Agents.TcpAgent Assembly=\"BuildMasterExtensions\" HostName=\"127.0.0.1\" Port=\"{New}\" EncryptionKey=\"{Key}\" />"),
                Server(3, "webfarm", "G", null),
                Server(4, "legacy-down", "S", LegacyAgent.Replace(Legacy.ToString(), AgentConnectionServices.FreePort().ToString())))
        }.ToString();
    }

    public static JObject Server(int id, string name, string type, string agent) =>
        new() { ["Server_Id"] = id, ["Server_Name"] = name, ["ServerType_Code"] = type, ["Active_Indicator"] = true, ["Agent_Configuration"] = agent };
}

/// <summary>Upgrade Legacy Agent through bmhost's execution verb. Under Mono on Linux Program Files is "" and the common data
/// folder /usr/share, so the new agent goes to a PrivobexAgent folder relative to the agent's (this process's) working
/// directory and /usr/share/PrivobexAgent: each test checks that neither is there before and removes them afterwards.</summary>
public class UpgradeLegacyAgentTests : IClassFixture<UpgradeLegacyAgentServices>
{
    private static readonly string Bin = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PrivobexAgent"));
    private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrivobexAgent");
    private static readonly string ServerBin = Path.GetDirectoryName(typeof(HostRun).Assembly.Location);
    private readonly UpgradeLegacyAgentServices services;

    public UpgradeLegacyAgentTests(UpgradeLegacyAgentServices services) => this.services = services;

    private string Upgrade(string server) => Run("--data", Data(services.Store), "execution", "UpgradeLegacyAgentExecution", "ServerName=" + server);

    /// <summary>The same run by bmhost.exe as a program of its own: the execution copies the new agent's files from beside the
    /// entry assembly, and a test's application domain has none.</summary>
    private string UpgradeByProgram(string server)
    {
        var bmhost = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(ServerBin, "bmhost.exe")}\" --data \"{Data(services.Store)}\" execution UpgradeLegacyAgentExecution ServerName={server}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        var output = bmhost.StandardOutput.ReadToEnd();
        Assert.True(bmhost.WaitForExit(60000));
        Assert.Equal(1, bmhost.ExitCode);
        return output.TrimEnd();
    }

    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    private static void InCleanFolders(Action test)
    {
        Assert.False(Directory.Exists(Bin) || Directory.Exists(DataDir), $"{Bin} or {DataDir} is left from elsewhere: remove it first.");
        try
        {
            test();
        }
        finally
        {
            foreach (var dir in new[] { Bin, DataDir }.Where(Directory.Exists))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>Reads the legacy agent's settings through it, copies the new agent's files and writes its settings, then stops
    /// where the agent starts the Windows service installer: under Mono the placeholder at the relative path is no program.</summary>
    [Fact]
    public void DeploysTheNewAgentThroughTheLegacyOneUpToTheServiceInstall() => InCleanFolders(() =>
    {
        Assert.Equal(Lines(
            "Get Legacy Agent Configuration:",
            "  INFO: Agent configuration retrieved.",
            "  DEBUG: Agent type: IIS",
            "  DEBUG: Service name: ",
            "  DEBUG: SSL certificate: (not using SSL)",
            "Deploy New Agent:",
            "  DEBUG: Checking for PrivobexAgent...",
            "  DEBUG: PrivobexAgent does not exist. Creating...",
            "  INFO: PrivobexAgent created.",
            "  INFO: Writing PrivobexAgent/PrivobexAgentService.exe...",
            "  INFO: Writing PrivobexAgent/Privobex.Agents.dll...",
            "  INFO: Writing PrivobexAgent/agentuninstall.exe...",
            "  DEBUG: Creating /usr/share/PrivobexAgent...",
            "  INFO: /usr/share/PrivobexAgent created.",
            "  DEBUG: Creating PrivobexAgent/PrivobexAgentService.exe.config...",
            "  INFO: PrivobexAgent/PrivobexAgentService.exe.config created.",
            "Install Agent Service:",
            "  DEBUG: Executing PrivobexAgent/PrivobexAgentService.exe install...",
            "error: ApplicationName='PrivobexAgent/PrivobexAgentService.exe', CommandLine='install', CurrentDirectory='', Native error= Cannot find the specified file"),
            UpgradeByProgram("LEGACY"));

        foreach (var file in new[] { "PrivobexAgentService.exe", "Privobex.Agents.dll", "agentuninstall.exe" })
        {
            Assert.Equal(File.ReadAllText(Path.Combine(ServerBin, file)), File.ReadAllText(Path.Combine(Bin, file)));
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(ServerBin, file)), File.GetLastWriteTimeUtc(Path.Combine(Bin, file)), TimeSpan.FromMilliseconds(1));
        }
        var settings = XDocument.Load(Path.Combine(Bin, "PrivobexAgentService.exe.config")).Root.Element("appSettings").Elements()
            .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
        Assert.Equal("/usr/share/PrivobexAgent/BuildMaster", settings["BuildMaster.RootPath"]);
        Assert.Equal("/usr/share/PrivobexAgent/Otter", settings["Otter.RootPath"]);
        Assert.Equal("aes", settings["Encryption"]);
        Assert.Matches("^[0-9A-F]{32}$", settings["EncryptionKey"]);
        Assert.True(Directory.Exists(DataDir));
    });

    [Theory]
    [InlineData("nosuch", "ERROR: Could not find \"nosuch\" server.")]
    [InlineData("webfarm", "ERROR: Could not find \"webfarm\" server.")]
    [InlineData("tcp", "ERROR: Server \"tcp\" does not use a legacy agent.")]
    [InlineData("legacy-down", "Get Legacy Agent Configuration:\n  ERROR: Unable to retrieve legacy agent configuration: System.Net.Sockets.SocketException")]
    public void StopsBeforeDeployingForAServerWithoutAReachableLegacyAgent(string server, string expected) => InCleanFolders(() =>
    {
        Assert.StartsWith(expected.Replace("\n", Environment.NewLine), Upgrade(server));
        Assert.False(Directory.Exists(Bin));
    });

    [Fact]
    public void AnAgentFolderThatIsNotEmptyIsLeftAsItIs() => InCleanFolders(() =>
    {
        Directory.CreateDirectory(Bin);
        File.WriteAllText(Path.Combine(Bin, "old.txt"), "installed");
        Assert.EndsWith(Lines(
            "Deploy New Agent:",
            "  DEBUG: Checking for PrivobexAgent...",
            "  DEBUG: PrivobexAgent already exists. Checking contents...",
            "  ERROR: PrivobexAgent is not empty. An agent may already be installed."),
            Upgrade("legacy"));
        Assert.Equal(new[] { "old.txt" }, Directory.GetFiles(Bin).Select(Path.GetFileName));
        Assert.False(Directory.Exists(DataDir));
    });

    /// <summary>The server configuration the last step writes (the new agent as the connection test builds it, saved as
    /// persisted object XML; its port is always 46336, here that of the new agent's service) is read by the TCP agent class:
    /// it reaches the agent with the key, and keeps the legacy agent's configuration.</summary>
    [Fact]
    public void TheTcpAgentReadsTheServerConfigurationTheUpgradeWrites()
    {
        var legacy = (BuildMasterAgent)Persistence.DeserializeFromPersistedObjectXml(services.LegacyAgent);
        var written = Persistence.SerializeToPersistedObjectXml(new TcpAgent
        {
            HostName = "127.0.0.1",
            Port = services.New,
            EncryptionKey = Convert.FromBase64String(UpgradeLegacyAgentServices.Key),
            LegacyConfiguration = Persistence.SerializeToPersistedObjectXml(legacy)
        });
        var data = Data(new JObject { ["Servers"] = new JArray(UpgradeLegacyAgentServices.Server(1, "upgraded", "S", written)) }.ToString());
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "alpha");
        Assert.Equal("alpha", Run("--data", data, "agent", "upgraded", "read", file));

        var agent = (TcpAgent)Persistence.DeserializeFromPersistedObjectXml(written);
        var kept = (LegacyTcpAgent)Persistence.DeserializeFromPersistedObjectXml(agent.LegacyConfiguration);
        Assert.Equal(("127.0.0.1", services.Legacy, "T"), (kept.HostName, kept.PortNumber, kept.SecurityToken));
    }
}
