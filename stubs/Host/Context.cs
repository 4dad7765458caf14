// The short host program (bmhost): finding components, the context from the options, and the data file.
using System.IO;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Host;
using Privobex.Extensibility;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>A non-abstract, non-nested <typeparamref name="T"/> of the plug-in (public or internal, as the server loads both), by script alias (also Namespace::Alias) or type name.</summary>
    private static Type FindComponent<T>(string name)
    {
        string alias = name.Contains("::") ? name.Substring(name.IndexOf("::") + 2) : name;
        var types = Extensions.GetTypes().Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested).ToList();
        return types.FirstOrDefault(t => t.GetCustomAttributes<ScriptAliasAttribute>().Any(a => string.Equals(a.Alias, alias, StringComparison.OrdinalIgnoreCase)))
            ?? types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No {typeof(T).Name} named {name} in {Extensions.GetName().Name}.");
    }

    /// <summary>Loads --data into the store and builds the context from --app, --release, --build, --env, --server,
    /// --deployable, --execution, --stage and --workdir (names or numbers as the store has them); --user signs a web user in.</summary>
    private static StandardContext CreateContext(HostOptions options)
    {
        DB.Load(options["data"]);
        BuildMaster.Web.Security.WebUserContext.UserName = options["user"];
        var app = options["app"] == null ? null : DB.Applications_GetApplications().FirstOrDefault(a => Is(options["app"], a.Application_Name, a.Application_Id))
            ?? throw new ArgumentException("No such application: " + options["app"]);
        var release = options["release"] == null ? null : DB.Releases_GetReleaseSlim(app?.Application_Id, options["release"])
            ?? throw new ArgumentException("No such release: " + options["release"]);
        var build = options["build"] == null ? null : DB.Builds_GetBuild(app?.Application_Id, release?.Release_Number, options["build"])
            ?? throw new ArgumentException("No such build: " + options["build"]);
        string workdir = options["workdir"];
        if (workdir != null)
            BuildMaster.CoreConfig.BaseWorkingDirectory = workdir;
        BuildMaster.BuildMasterConfig.Smtp.PickupDirectory = options["mail"];
        // The server's working directory exists, as on an installed server.
        Directory.CreateDirectory(BuildMaster.CoreConfig.BaseWorkingDirectory);
        int? serverId = Id(options["server"], "Servers", "Server_Id", "Server_Name");
        return new StandardContext
        {
            // The agent of the server in context; without one, this machine's.
            Agent = serverId == null ? BuildMasterAgent.CreateLocalAgent() : BuildMasterAgent.Create(serverId.Value),
            ApplicationId = app?.Application_Id,
            ReleaseId = release?.Release_Id,
            BuildId = build?.Build_Id,
            EnvironmentId = Id(options["env"], "Environments", "Environment_Id", "Environment_Name"),
            ServerId = serverId,
            DeployableId = Id(options["deployable"], "Deployables", "Deployable_Id", "Deployable_Name"),
            ExecutionId = AH.ParseInt(options["execution"]),
            PipelineStageName = options["stage"],
            BaseWorkingDirectory = workdir,
            SourceDirectory = workdir == null ? null : Path.Combine(workdir, "SRC"),
            TargetDirectory = workdir == null ? null : Path.Combine(workdir, "TRG"),
            TempDirectory = workdir == null ? null : Path.Combine(workdir, "TMP"),
        };
    }

    private static bool Is(string nameOrId, string name, int id) => string.Equals(nameOrId, name, StringComparison.OrdinalIgnoreCase) || nameOrId == id.ToString();

    private static int? Id(string nameOrId, string table, string idColumn, string nameColumn)
    {
        if (nameOrId == null)
            return null;
        var row = DB.Table(table).FirstOrDefault(r => Is(nameOrId, (string)r[nameColumn], (int)r[idColumn])) ?? throw new ArgumentException($"No such {nameColumn}: {nameOrId}");
        return (int)row[idColumn];
    }

    /// <summary>Saves the store back to --data, so that one job's writes are seen by the next.</summary>
    private static void SaveData(HostOptions options)
    {
        if (options["data"] != null)
            DB.Save(options["data"]);
    }
}
