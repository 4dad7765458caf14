// The short host program (bmhost): operations, run as the server's execution engine runs them.
using System.IO;
using Privobex.BuildMaster.Host;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Operations;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>operation NAME [Arg=Value ...]: runs an operation of the plug-in in the context of the options (--timeout
    /// SECONDS cancels it then); prints its log, its progress, the runtime variables it set and its status.</summary>
    private static int Operation(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: operation NAME [Arg=Value ...]");
        var type = FindComponent<ExecuteOperation>(args[0]);
        var arguments = args.Skip(1).Select(a => a.IndexOf('=') is int i and > 0 ? new KeyValuePair<string, string>(a.Substring(0, i), a.Substring(i + 1)) : throw new ArgumentException("Not Arg=Value: " + a)).ToList();
        using var cancellation = options["timeout"] == null ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromSeconds(double.Parse(options["timeout"])));
        var context = new OperationExecutionContext(CreateContext(options), new ExecutionLog(output), cancellation.Token);
        var operation = (ExecuteOperation)Activator.CreateInstance(type);
        // The server gives each execution its working directory.
        if (context.WorkingDirectory != null)
            context.Agent.GetService<Privobex.Agents.IFileOperationsExecuter>()?.CreateDirectoryAsync(context.WorkingDirectory).GetAwaiter().GetResult();

        var status = OperationExecuter.RunAsync(operation, arguments, context).GetAwaiter().GetResult();
        if (operation.GetProgress() is OperationProgress progress)
            output.WriteLine(("Progress: " + (progress.Percent != null ? progress.Percent + "% " : string.Empty) + progress.Message).TrimEnd());
        foreach (var variable in context.Variables)
            output.WriteLine($"{variable.Name} = {variable.GetValue()}");
        output.WriteLine("Status: " + status);
        SaveData(options);
        return status >= ExecutionStatus.Error ? 1 : 0;
    }
}
