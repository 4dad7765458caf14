// The short host program (bmhost): the agent program's stand-in, a loopback listener that hands each client to the
// plug-in's own TcpAgentHost.
using System.IO;
using System.Net;
using System.Net.Sockets;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.Diagnostics;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>agent-service tcp --port N [--token T] [--bin DIR]: serves the TCP agent on 127.0.0.1 until the process ends.</summary>
    private static int AgentService(HostOptions options, string[] args, TextWriter output)
    {
        if (args.FirstOrDefault() == "soap")
            return SoapAgentService(args, output);
        var o = VerbOptions(args.Skip(1));
        if (args.FirstOrDefault() != "tcp" || AH.ParseInt(o["port"]) is not int port)
            throw new ArgumentException("usage: agent-service tcp|soap --port N [--token T] [--bin DIR]");

        var host = new AgentServiceHost(o["bin"] ?? Path.Combine(Path.GetTempPath(), "bmhost", "agent-bin"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        output.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        output.Flush();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            try
            {
                new TcpAgentHost(client, host, o["token"]);
            }
            catch (Exception ex)
            {
                Logger.Error("Client not served: " + ex.Message);
                client.Close();
            }
        }
    }

    /// <summary>--name value pairs after the verb.</summary>
    private static HostOptions VerbOptions(IEnumerable<string> args)
    {
        var options = new HostOptions();
        var a = args.ToArray();
        for (int i = 0; i + 1 < a.Length; i += 2)
            options.Values[a[i].TrimStart('-')] = a[i + 1];
        return options;
    }
}

/// <summary>What the agent program gives the commands: its folder, its lock, and the core update it takes.</summary>
public sealed class AgentServiceHost : ITcpAgentServiceHost
{
    private readonly string binPath;
    private volatile bool locked;

    public AgentServiceHost(string binPath) => this.binPath = binPath;

    public string GetPlatform() => Environment.OSVersion.Platform.ToString();
    public string GetBinPath() => Directory.CreateDirectory(this.binPath).FullName;
    public string GetRemoteExecutionStatus() => this.locked ? "Locked" : "Idle";
    public bool IsLocked() => this.locked;
    public void Lock() => this.locked = true;
    public void Unlock() => this.locked = false;

    /// <summary>The program is not restarted: the stand-in runs on, unlocked, as a restarted agent would.</summary>
    public void Restart()
    {
        Logger.Information("Agent restart requested.");
        this.Unlock();
    }

    /// <summary>Moves the extracted core (bin/_tmp) over the bin folder, then restarts.</summary>
    public void CommitCoreUpdate()
    {
        var tmp = Path.Combine(this.GetBinPath(), "_tmp");
        foreach (var file in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(this.binPath, file.Substring(tmp.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
        Directory.Delete(tmp, true);
        this.Restart();
    }
}
