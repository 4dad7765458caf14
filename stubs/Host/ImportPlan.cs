// The short host program (bmhost): a legacy deployment plan imported as OtterScript, as the server's plan import does.
using System.IO;
using Privobex.BuildMaster.Extensibility.LegacyPlanImporter;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>import-plan PLAN_ID: imports the legacy plan of the store (its action groups and their actions) through the
    /// plug-in's PlanImporter; prints the OtterScript, then the import log (Level: text).</summary>
    private static int ImportPlan(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int planId))
            throw new ArgumentException("usage: import-plan PLAN_ID");
        CreateContext(options);
        var imported = PlanImporter.ImportPlan(planId);
        output.Write(imported.Script);
        foreach (var message in imported.Log)
            output.WriteLine(message.Level + ": " + message.Message);
        SaveData(options);
        return 0;
    }
}
