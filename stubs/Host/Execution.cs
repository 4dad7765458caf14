// The short host program (bmhost): manual and general executions, run as the server's admin pages run them.
using System.IO;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Host;
using Privobex.BuildMaster.ManualExecutions;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>execution TYPE [Prop=Value ...]: runs the execution with the id of --execution, prints its log and saves the store.</summary>
    private static int Execution(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: execution TYPE [Prop=Value ...]");
        var execution = Activator.CreateInstance(FindComponent<object>(args[0]));
        SetProperties(execution, args.Skip(1));
        var context = new StandardExecutionContext { ExecutionId = CreateContext(options).ExecutionId, Log = new ScopedExecutionLog(output) };
        var run = execution switch
        {
            ManualExecution manual => manual.ExecuteAsync(context),
            GeneralExecution general => general.ExecuteAsync(context),
            _ => throw new ArgumentException(args[0] + " is not a manual or general execution.")
        };
        run.GetAwaiter().GetResult();
        SaveData(options);
        return 0;
    }
}
