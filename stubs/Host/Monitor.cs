// The short host program (bmhost): one check of a repository monitor, as the server's schedule runs it.
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>monitor TYPE [Prop=Value ...]: one check of a repository monitor (of a resource monitor: CheckResourceMonitor). Prints each commit it reports and, where
    /// that differs from the commit the last check saw (table RepositoryMonitorCommits), what the server starts: a build
    /// in --app's --release for a build trigger, the scheduled job for a system-only monitor (its
    /// [RepositoryMonitorProperties]).</summary>
    private static int Monitor(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: monitor TYPE [Prop=Value ...]");
        if (typeof(Privobex.Extensibility.ResourceMonitors.ResourceMonitor).IsAssignableFrom(FindComponent<object>(args[0])))
            return CheckResourceMonitor(options, FindComponent<Privobex.Extensibility.ResourceMonitors.ResourceMonitor>(args[0]), args.Skip(1), output);
        var context = CreateContext(options);
        var type = FindComponent<RepositoryMonitor>(args[0]);
        var monitor = (RepositoryMonitor)Activator.CreateInstance(type);
        SetProperties(monitor, Pairs(args.Skip(1)));

        var properties = type.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "RepositoryMonitorPropertiesAttribute");
        bool property(string name, bool defaultValue) => properties == null ? defaultValue : (bool)properties.GetType().GetProperty(name).GetValue(properties);
        bool systemOnly = property("SystemOnly", false), hasBranches = property("HasBranches", true);
        if (systemOnly && context.ApplicationId != null)
            throw new ArgumentException($"{type.Name} is for system jobs only: it cannot trigger builds of an application.");
        if (!systemOnly && context.ReleaseId == null)
            throw new ArgumentException($"{type.Name} triggers builds: give the application and release (--app, --release).");

        output.WriteLine(monitor.GetDescription());
        foreach (var commit in monitor.GetCurrentCommitsAsync(context).GetAwaiter().GetResult())
        {
            var row = DB.Table("RepositoryMonitorCommits").OfType<JObject>().FirstOrDefault(r => (string)r["Monitor_Name"] == type.FullName
                && (int?)r["Application_Id"] == context.ApplicationId && (int?)r["Release_Id"] == context.ReleaseId && (string)r["Branch_Name"] == commit.Key);
            bool changed = row == null || !commit.Value.Equals(LastCommit(type.Assembly, row));
            output.WriteLine((hasBranches ? commit.Key + ": " : string.Empty) + commit.Value.GetFriendlyDescription() + (changed ? string.Empty : " (unchanged)"));
            if (!changed)
                continue;

            row?.Remove();
            DB.Table("RepositoryMonitorCommits").Add(JObject.FromObject(new
            {
                Monitor_Name = type.FullName,
                Application_Id = context.ApplicationId,
                Release_Id = context.ReleaseId,
                Branch_Name = commit.Key,
                Commit_Type = commit.Value.GetType().FullName,
                Commit_Properties = commit.Value.GetType().GetPersistentProperties(true).ToDictionary(p => p.Name, p => Convert.ToString(p.GetValue(commit.Value), CultureInfo.InvariantCulture)),
            }));
            output.WriteLine(systemOnly ? "started: scheduled job" : "created: build " + CreateBuild(context.ReleaseId.Value) + " of release " + context.ReleaseNumber);
        }
        SaveData(options);
        return 0;
    }

    /// <summary>The commit a check saved: an instance of its type with its persisted properties.</summary>
    private static RepositoryCommit LastCommit(System.Reflection.Assembly assembly, JObject row)
    {
        var commit = (RepositoryCommit)Activator.CreateInstance(assembly.GetType((string)row["Commit_Type"], true));
        SetProperties(commit, ((JObject)row["Commit_Properties"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value));
        return commit;
    }

    /// <summary>Adds the next build of the release (number and sequence one past the highest) and gives its number.</summary>
    private static string CreateBuild(int releaseId)
    {
        var builds = DB.Table("Builds").Where(b => (int?)b["Release_Id"] == releaseId).ToList();
        int number = builds.Select(b => int.TryParse((string)b["Build_Number"], out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        int sequence = builds.Select(b => (int?)b["Build_Sequence"] ?? 0).DefaultIfEmpty(0).Max() + 1;
        DB.Insert("Builds", "Build_Id", new { Release_Id = releaseId, Build_Number = number.ToString(), Build_Sequence = sequence, BuildStatus_Name = BuildMaster.Data.Domains.BuildStatus.Active });
        return number.ToString();
    }
}
