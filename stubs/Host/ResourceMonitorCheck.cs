// The short host program (bmhost): one check of a resource monitor, as the server's schedule runs it.
using System.IO;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>monitor TYPE [Prop=Value ...] for a resource monitor: checks it on the resource of --resource (a row of
    /// SecureResources, Resource_Configuration its persisted object XML); a CI project's builds are first copied into
    /// the store, as the server's CI sync does. Prints the log and each scope's state; where that differs from the state
    /// the last check saw (table ResourceMonitorStates), the server creates a build of --app's --release when one is given.</summary>
    private static int CheckResourceMonitor(HostOptions options, Type type, IEnumerable<string> pairs, TextWriter output)
    {
        var context = CreateContext(options);
        var monitor = (ResourceMonitor)Activator.CreateInstance(type);
        SetProperties(monitor, Pairs(pairs));
        var info = DB.Rows<SecureResources>("SecureResources").FirstOrDefault(r => options["resource"] != null && Is(options["resource"], r.SecureResource_Name, r.SecureResource_Id))
            ?? throw new ArgumentException("No such resource (--resource): " + options["resource"]);
        var model = new ResourceMonitorModel { ResourceInfo = info, Resource = (SecureResource)Persistence.DeserializeFromPersistedObjectXml(info.Resource_Configuration) };
        var log = new ExecutionLog(output);
        monitor.Sink = log;

        output.WriteLine(monitor.GetDescription());
        if (model.Resource is CIProject project)
        {
            try
            {
                CIProjectMonitor.SyncCIProjectAsync(project, info, log, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                SaveData(options);
            }
        }
        foreach (var state in monitor.GetCurrentStatesAsync(new BuildMasterResourceMonitorContext(log, model), CancellationToken.None).GetAwaiter().GetResult())
        {
            var row = DB.Table("ResourceMonitorStates").OfType<JObject>().FirstOrDefault(r => (string)r["Monitor_Name"] == type.FullName
                && (int)r["SecureResource_Id"] == info.SecureResource_Id && (string)r["Scope_Text"] == state.Key);
            bool changed = row == null || !state.Value.Equals((ResourceMonitorState)Persistence.DeserializeFromPersistedObjectXml((string)row["State"]));
            output.WriteLine((state.Key == string.Empty ? string.Empty : state.Key + ": ") + state.Value.GetDescription() + (changed ? string.Empty : " (unchanged)"));
            if (!changed)
                continue;

            row?.Remove();
            DB.Table("ResourceMonitorStates").Add(JObject.FromObject(new { Monitor_Name = type.FullName, info.SecureResource_Id, Scope_Text = state.Key, State = Persistence.SerializeToPersistedObjectXml(state.Value) }));
            if (context.ReleaseId != null)
                output.WriteLine("created: build " + CreateBuild(context.ReleaseId.Value) + " of release " + context.ReleaseNumber);
        }
        SaveData(options);
        return 0;
    }
}
