// The short host program (bmhost): a plain stand-in of the server that loads the plug-in; it runs one job per call.
using System.IO;
using System.Reflection;

namespace Privobex.Host;

/// <summary>Options before the verb: --data FILE --app NAME --release N --build N --env NAME --server NAME --mail DIR.</summary>
public sealed class HostOptions
{
    public readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
    public string this[string name] => this.Values.TryGetValue(name, out var v) ? v : null;
}

public static partial class BmHost
{
    private delegate int Verb(HostOptions options, string[] args, TextWriter output);

    /// <summary>The kinds of component: verb → entry point.</summary>
    private static readonly Dictionary<string, Verb> Verbs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["action"] = Action,
        ["agent"] = Agent,
        ["agent-service"] = AgentService,
        ["db"] = Db,
        ["edit"] = Edit,
        ["event"] = Event,
        ["execution"] = Execution,
        ["function"] = Function,
        ["import-plan"] = ImportPlan,
        ["importer"] = Importer,
        ["list"] = List,
        ["monitor"] = Monitor,
        ["operation"] = Operation,
        ["predicate"] = Predicate,
        ["recipe"] = Recipe,
        ["requirement"] = Requirement,
        ["script"] = Script,
        ["users"] = Users,
        ["webhook"] = Webhook,
    };

    private static Assembly extensions;
    /// <summary>The plug-in, loaded by file name as the server loads it.</summary>
    public static Assembly Extensions => extensions ??= Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(BmHost).Assembly.Location), "BuildMasterExtensions.dll"));

    public static int Run(string[] args, TextWriter output)
    {
        var options = new HostOptions();
        int i = 0;
        for (; i < args.Length && args[i].StartsWith("--"); i += 2)
            options.Values[args[i].Substring(2)] = i + 1 < args.Length ? args[i + 1] : null;

        if (i >= args.Length || !Verbs.TryGetValue(args[i], out var verb))
        {
            output.WriteLine("usage: bmhost [--data FILE.json] [--app NAME] [--release N] [--build N] [--env NAME] [--server NAME] [--mail DIR] VERB ...");
            output.WriteLine("verbs: " + string.Join(", ", Verbs.Keys));
            return 2;
        }

        try
        {
            return verb(options, args.Skip(i + 1).ToArray(), output);
        }
        catch (Exception ex)
        {
            output.WriteLine("error: " + (ex is TargetInvocationException t ? t.InnerException : ex).Message);
            return 1;
        }
    }
}
