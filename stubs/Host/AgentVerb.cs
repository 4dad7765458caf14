// The short host program (bmhost): the agent of a server of the store, as the server reaches it, and one call on it.
using System.IO;
using System.Text;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.IO;
using Sync = Privobex.BuildMaster.Extensibility.Agents.Synchronous;

namespace Privobex.Host;

public static partial class BmHost
{
    private const string AgentUsage = "usage: agent SERVER status|dir PATH [MASK]|read FILE|write FILE TEXT|copy SRC DST|move SRC DST|delete PATH|mkdir DIR"
        + "|zip DIR ZIPFILE|unzip ZIPFILE DIR|run FILE [ARG ...]|kill FILE [ARG ...]|env NAME|invoke TYPE METHOD [ARG ...]|job DIR|restart [GRACE_SECONDS]|update ZIPFILE";

    /// <summary>agent SERVER CALL ...: connects to the agent of the server and prints the result of the call.</summary>
    private static int Agent(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length < 2)
            throw new ArgumentException(AgentUsage);
        CreateContext(options);
        // Not disposed: the program ends with the call, and the release of a pooled connection (a task that arms an
        // idle timer) must not race the runtime's shutdown.
        var agent = BuildMasterAgent.Create(Id(args[0], "Servers", "Server_Id", "Server_Name").Value);
        string call = args[1], a2 = args.ElementAtOrDefault(2), a3 = args.ElementAtOrDefault(3);
        string rest = string.Join(" ", args.Skip(3));

        switch (call)
        {
            case "status":
                output.WriteLine(agent.GetService<AgentConnection>()?.Endpoint ?? (agent is AgentBase old ? old.GetAgentStatus(null)
                    : "BuildMasterCore " + Need<IHostedLegacyAgent>(agent).GetHostedAgentInfo(null).CoreAssemblies.First(n => n.Name == "BuildMasterCore").Version));
                break;
            case "dir" or "read" or "write" or "copy" or "move" or "delete" or "mkdir" or "zip" or "unzip":
                // --api sync: the older, synchronous file operations of an agent that offers both (the SSH agent).
                if (options["api"] != "sync" && agent.GetService<IFileOperationsExecuter>() is { } ops)
                    FileCall(ops, call, a2, a3, output);
                else
                    FileCall(Need<Sync.IFileOperationsExecuter>(agent), agent, call, a2, a3, output);
                break;
            case "run" or "kill":
                output.WriteLine("exit code: " + RunProcess(agent, a2, rest, call == "kill", output));
                break;
            case "env":
                output.WriteLine(agent.GetService<IEnvironmentVariableAccessor>() is { } accessor ? accessor.GetVariableValue(a2)
                    : Need<IRemoteProcessExecuter>(agent).GetEnvironmentVariableValueAsync(a2).GetAwaiter().GetResult());
                break;
            case "invoke":
                var method = FindType(a2).GetMethods().First(m => m.IsStatic && m.Name == args[3] && m.GetParameters().Length == args.Length - 4 && m.GetParameters().All(p => p.ParameterType == typeof(string)));
                var methodArgs = args.Skip(4).ToArray<object>();
                output.WriteLine(agent.GetService<Sync.IRemoteMethodExecuter>() is { } executer ? executer.InvokeMethod(method, null, methodArgs)
                    : Need<IRemoteMethodExecuter>(agent).InvokeMethodAsync(method, null, methodArgs).GetAwaiter().GetResult());
                break;
            case "job":
                var job = new ListFilesJob { Directory = a2 };
                var count = Need<IRemoteJobExecuter>(agent).ExecuteJobAsync(job, CancellationToken.None).GetAwaiter().GetResult();
                job.Posted.ForEach(output.WriteLine);
                output.WriteLine(count + " files");
                break;
            case "restart":
                if (agent.GetService<AgentConnection>() is { } connection)
                    connection.RestartAsync(TimeSpan.FromSeconds(AH.ParseInt(a2) ?? 0), CancellationToken.None).GetAwaiter().GetResult();
                else
                    Need<Sync.IHostedAgent>(agent).Restart(null);
                output.WriteLine("restarted");
                break;
            case "update":
                var zip = File.ReadAllBytes(a2);
                if (agent is Sync.IHostedAgent hosted)
                    hosted.Update(null, zip);
                else
                    Need<IHostedLegacyAgent>(agent).Update(null, zip, new BuildMaster.Files.ExtendedFileEntryInfo[0], new BuildMaster.Files.ExtendedFileEntryInfo[0]);
                output.WriteLine("updated");
                break;
            default:
                throw new ArgumentException(AgentUsage);
        }
        SaveData(options);
        return 0;
    }

    private static T Need<T>(BuildMasterAgent agent) where T : class => agent.GetService<T>() ?? throw new NotSupportedException($"{agent.GetType().Name} offers no {typeof(T).Name}.");

    private static Type FindType(string name) => Type.GetType(name)
        ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
        ?? throw new ArgumentException("No such type: " + name);

    private static void FileCall(IFileOperationsExecuter ops, string call, string a2, string a3, TextWriter output)
    {
        switch (call)
        {
            case "dir":
                foreach (var i in ops.GetFileSystemInfosAsync(a2, new MaskingContext(new[] { a3 ?? "*" }, null)).GetAwaiter().GetResult().OrderBy(i => i.FullName))
                    output.WriteLine(i is SlimFileInfo f ? $"{RelativeTo(a2, f.FullName)} {f.Size}" : RelativeTo(a2, i.FullName) + "/");
                break;
            case "read":
                using (var reader = new StreamReader(ops.OpenFileAsync(a2, FileMode.Open, FileAccess.Read).GetAwaiter().GetResult()))
                    output.WriteLine(reader.ReadToEnd());
                break;
            case "write":
                using (var writer = new StreamWriter(ops.OpenFileAsync(a2, FileMode.Create, FileAccess.Write).GetAwaiter().GetResult()))
                    writer.Write(a3);
                break;
            case "copy": ops.CopyFileAsync(a2, a3, true).GetAwaiter().GetResult(); break;
            case "move": ops.MoveFileAsync(a2, a3, true).GetAwaiter().GetResult(); break;
            case "delete":
                (ops.DirectoryExistsAsync(a2).GetAwaiter().GetResult() ? ops.DeleteDirectoriesAsync(new[] { a2 }) : ops.DeleteFilesAsync(new[] { a2 })).GetAwaiter().GetResult();
                break;
            case "mkdir": ops.CreateDirectoryAsync(a2).GetAwaiter().GetResult(); break;
            case "zip": ops.CreateZipFileAsync(a2, a3).GetAwaiter().GetResult(); break;
            case "unzip": ops.ExtractZipFileAsync(a2, a3, FileCreationOptions.Overwrite).GetAwaiter().GetResult(); break;
        }
    }

    private static void FileCall(Sync.IFileOperationsExecuter ops, BuildMasterAgent agent, string call, string a2, string a3, TextWriter output)
    {
        switch (call)
        {
            case "dir":
                foreach (var i in ops.GetFileSystemInfos(a2, new MaskingContext(new[] { a3 ?? "*" }, null)).OrderBy(i => i.FullName))
                    output.WriteLine(i is SlimFileInfo f ? $"{RelativeTo(a2, f.FullName)} {f.Size}" : RelativeTo(a2, i.FullName) + "/");
                break;
            case "read":
                using (var reader = new StreamReader(ops.OpenFile(a2, FileMode.Open, FileAccess.Read)))
                    output.WriteLine(reader.ReadToEnd());
                break;
            case "write":
                using (var writer = new StreamWriter(ops.OpenFile(a2, FileMode.Create, FileAccess.Write)))
                    writer.Write(a3);
                break;
            case "copy": ops.CopyFile(a2, a3, true); break;
            case "move": ops.MoveFile(a2, a3, true); break;
            case "delete":
                if (ops.DirectoryExists(a2))
                    ops.DeleteDirectories(new[] { a2 });
                else
                    ops.DeleteFiles(new[] { a2 });
                break;
            case "mkdir": ops.CreateDirectory(a2); break;
            case "zip": Need<IRemoteZip>(agent).CreateZipFile(a2, a3); break;
            case "unzip": Need<IRemoteZip>(agent).ExtractZipFile(a2, a3, true); break;
        }
    }

    private static string RelativeTo(string dir, string path) => path.Substring(Path.GetFullPath(dir).TrimEnd('/', '\\').Length + 1).Replace('\\', '/');

    /// <summary>Runs the process on the agent, printing its output; with kill, ends it once it has written something (or after 2 s).</summary>
    private static int? RunProcess(BuildMasterAgent agent, string fileName, string arguments, bool kill, TextWriter output)
    {
        var started = new ManualResetEventSlim();
        void Out(string line) { lock (output) output.WriteLine(line); started.Set(); }
        void Err(string line) { lock (output) output.WriteLine("stderr: " + line); started.Set(); }

        if (agent.GetService<IRemoteProcessExecuter<ITextDataProcess>>() is { } old)
        {
            using var process = old.CreateProcess(new AgentProcessStartInfo { FileName = fileName, Arguments = arguments });
            process.OutputDataReceived += (s, e) => Out(e.Data);
            process.ErrorDataReceived += (s, e) => Err(e.Data);
            process.Start();
            if (kill)
            {
                started.Wait(2000);
                process.Kill();
            }
            process.WaitForExit(null);
            return process.ExitCode;
        }

        using var p = Need<IRemoteProcessExecuter>(agent).CreateProcess(new RemoteProcessStartInfo { FileName = fileName, Arguments = arguments });
        p.OutputDataReceived += (s, e) => Out(e.Data);
        p.ErrorDataReceived += (s, e) => Err(e.Data);
        p.Start();
        if (kill)
        {
            started.Wait(2000);
            p.Terminate();
        }
        p.WaitAsync(CancellationToken.None).GetAwaiter().GetResult();
        return p.ExitCode;
    }
}

/// <summary>A remote job of the host program: on the agent it posts the name of each file of the directory, and returns their count.</summary>
public sealed class ListFilesJob : RemoteJob
{
    public string Directory { get; set; }
    public List<string> Posted { get; } = new();

    public override Task<object> ExecuteAsync(CancellationToken cancellationToken)
    {
        var files = System.IO.Directory.GetFiles(this.Directory).OrderBy(f => f).ToArray();
        foreach (var file in files)
            this.PostData(Encoding.UTF8.GetBytes(Path.GetFileName(file)));
        return Task.FromResult<object>(files.Length);
    }

    public override void Serialize(Stream stream) => new BinaryWriter(stream).Write(this.Directory);
    public override void Deserialize(Stream stream) => this.Directory = new BinaryReader(stream).ReadString();
    public override void SerializeResponse(Stream stream, object result) => new BinaryWriter(stream).Write((int)result);
    public override object DeserializeResponse(Stream stream) => new BinaryReader(stream).ReadInt32();
    protected override void DataReceived(Stream stream) => this.Posted.Add(new StreamReader(stream).ReadToEnd());
}
