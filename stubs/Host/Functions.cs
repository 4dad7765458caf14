// The short host program (bmhost): variable functions, evaluated as the server evaluates them.
using System.IO;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>function NAME [arg ...]: evaluates a variable function of the plug-in in the context of the options.</summary>
    private static int Function(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: function NAME [arg ...]");
        var type = FindComponent<VariableFunction>(args[0]);
        var context = CreateContext(options);
        var function = (VariableFunction)Activator.CreateInstance(type);
        VariableFunctionRegistry.SetArguments(function, args.Skip(1).ToArray());
        RuntimeValue value = function is IAsyncVariableFunction async
            ? async.EvaluateAsync(context).AsTask().GetAwaiter().GetResult()
            : function.Evaluate(context);
        output.WriteLine(value.ToString());
        SaveData(options);
        return 0;
    }
}
