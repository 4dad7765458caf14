// The short host program (bmhost): legacy predicates, evaluated as the server evaluates the condition of an action group.
using System.IO;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.BuildMaster.Host;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>predicate TYPE [Prop=Value ...]: the legacy predicate saved with those properties (the value of a property with a
    /// custom serializer is the XML content of its element, e.g. a group's Predicates), evaluated in the context of the options
    /// as the condition of a plan's action group; prints its description and the result (true or false).</summary>
    private static int Predicate(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: predicate TYPE [Prop=Value ...]");
        var type = FindComponent<PredicateBase>(args[0]);
        var context = CreateContext(options);
        var predicate = (PredicateBase)Saved(type, args.Skip(1));
        output.WriteLine("Predicate: " + predicate);
        output.WriteLine("Result: " + (predicate.Evaluate(new ActionExecutionContext(context, null, CancellationToken.None)) ? "true" : "false"));
        SaveData(options);
        return 0;
    }
}
