/*
 * Runs each legacy database action and editor through Bm against a real PostgreSQL database, then
 * checks the host's output together with the rows in table t, the __ChangeScripts records or the
 * files the action wrote. The constructor rebuilds the database and writes a data store with one
 * application "Core", release 1.1, build 1, two deployables, two connections that are both named
 * "Main", and four change scripts across releases 1.0, 1.1 and 1.2. Tests place inputs under SRC
 * in the work directory with Source, and find outputs under TRG. Packaged updaters are run under
 * mono by Updater.
 */
using System.Diagnostics;
using System.IO;
using Npgsql;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Legacy database actions and their editors through bmhost's action and edit verbs, against the database
/// privobex_actions that each test makes anew on the PostgreSQL server of PRIVOBEX_TEST_PG.</summary>
public class DatabaseActionTests
{
    /// <summary>
    /// Server runs the DROP and CREATE DATABASE statements. PostgreSQL refuses to drop the database
    /// a session is connected to, so this string must point at some other database.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
    /// <summary>
    /// Uses the same host and credentials with only the database swapped, so the tests' own queries
    /// and the actions under test reach the same database.
    /// </summary>
    private static readonly string Database = new NpgsqlConnectionStringBuilder(Server) { Database = "privobex_actions" }.ConnectionString;
    /// <summary>
    /// This is the assembly-qualified type name. connection() keeps only the part before the comma
    /// as the XML element name, while the packaging tests pass the whole string as ProviderType.
    /// </summary>
    private const string Provider = "Privobex.BuildMaster.Extensibility.Providers.Database.PostgreSqlDatabaseProvider,BuildMasterCore";

    /// <summary>
    /// Path of the JSON store that Data wrote. ExportChangeScriptsGivesClashingNamesADash rewrites
    /// this file in place before it runs the host.
    /// </summary>
    private readonly string data;
    /// <summary>
    /// xUnit builds a new instance for every test case, so each case gets its own GUID-named
    /// directory and no files are shared.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "bmhost-dbactions-" + Guid.NewGuid().ToString("N"));

    public DatabaseActionTests()
    {
        // The connections of the last test stay in the process's pool.
        NpgsqlConnection.ClearAllPools();
        // IF EXISTS lets the first run work when there is no database yet. Without the pool
        // clearing above, an idle pooled session would make this drop fail.
        Sql(Server, "DROP DATABASE IF EXISTS privobex_actions");
        Sql(Server, "CREATE DATABASE privobex_actions");
        // n SERIAL records insertion order, and Values sorts by it. A run of z, then a, then b
        // therefore reads back as "z,a,b".
        Sql(Database, "CREATE TABLE t (n SERIAL, v TEXT)");
        // Produces the provider's XML element with its connection string, then escapes every
        // double quote as \" so the element can sit inside a JSON string in the literal below.
        string connection(string cs) => $"<{Provider.Split(',')[0]} Assembly=\"BuildMasterCore\" ConnectionString=\"{cs}\" />".Replace("\"", "\\\"");
        // In the $$ raw literal, {{...}} interpolates and single braces stay JSON. Connection 1
        // belongs to application 1 and reaches privobex_actions. Connection 2 is also "Main" but
        // has no application and points at a database named missing. Every passing run with
        // ProviderName=Main therefore shows that the application's own connection wins.
        this.data = Data($$"""
        {
          "Applications": [ { "Application_Id": 1, "Application_Name": "Core", "Active_Indicator": true } ],
          "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.1", "Release_Name": "One", "ReleaseStatus_Name": "Active" } ],
          "Builds": [ { "Build_Id": 1, "Application_Id": 1, "Release_Id": 1, "Build_Number": "1", "BuildStatus_Name": "Active" } ],
          "Deployables": [ { "Deployable_Id": 1, "Application_Id": 1, "Deployable_Name": "Web" }, { "Deployable_Id": 2, "Application_Id": 1, "Deployable_Name": "Db" } ],
          "DatabaseConnections": [ { "DatabaseConnection_Id": 1, "DatabaseConnection_Name": "Main", "Application_Id": 1, "DatabaseConnection_Configuration": "{{connection(Database)}}" },
                                   { "DatabaseConnection_Id": 2, "DatabaseConnection_Name": "Main", "DatabaseConnection_Configuration": "{{connection(Server + ";Database=missing")}}" } ],
          "DatabaseChangeScripts": [
            { "Script_Id": 1, "Application_Id": 1, "Release_Number": "1.1", "Script_Name": "b fill", "Script_Text": "INSERT INTO t (v) VALUES ('b')" },
            { "Script_Id": 2, "Application_Id": 1, "Release_Number": "1.0", "Script_Name": "z first", "Script_Text": "INSERT INTO t (v) VALUES ('z')" },
            { "Script_Id": 3, "Application_Id": 1, "Release_Number": "1.1", "Script_Name": "a web", "Script_Text": "INSERT INTO t (v) VALUES ('a')", "Deployable_Id": 1 },
            { "Script_Id": 4, "Application_Id": 1, "Release_Number": "1.2", "Script_Name": "later", "Script_Text": "INSERT INTO t (v) VALUES ('later')" } ]
        }
        """);
    }

    /// <summary>
    /// The fixed options come first and the test's arguments follow, so a test can still add
    /// options such as --deployable ahead of the action verb.
    /// </summary>
    private string Bm(params string[] args) => Run(new[] { "--data", this.data, "--workdir", this.work, "--app", "Core", "--release", "1.1", "--build", "1" }.Concat(args).ToArray());

    /// <summary>
    /// Opens a new connection for each query. The first column of the first row comes back; that is
    /// null when there are no rows and DBNull when the value is SQL NULL.
    /// </summary>
    private static object Sql(string connectionString, string query)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        return new NpgsqlCommand(query, connection).ExecuteScalar();
    }

    /// <summary>
    /// string_agg over an empty t yields SQL NULL. The "as string" cast turns the resulting DBNull
    /// into null, which tests assert to mean that nothing ran.
    /// </summary>
    private static string Values() => Sql(Database, "SELECT string_agg(v, ',' ORDER BY n) FROM t") as string;

    /// <summary>
    /// Writes test input where the actions look for relative OverriddenSourceDirectory values, and
    /// returns the full path.
    /// </summary>
    private string Source(string path, string text)
    {
        path = Path.Combine(this.work, "SRC", path);
        // Creates nested folders such as SRC/sql, which File.WriteAllText would not create.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The first case names the connection "main" in lower case and still succeeds, so connection
    /// names match without regard to case. The second case shows PostgreSQL's SQLSTATE passed
    /// through in the error, and t stays empty.
    /// </summary>
    [Theory]
    [InlineData("INSERT INTO t (v) VALUES ('x')", "Information: Statement complete.", "Status: Succeeded", "x")]
    [InlineData("INSERT INTO nowhere VALUES (1)", "Error: 42P01: relation \"nowhere\" does not exist", "Status: Failed", null)]
    public void ExecuteStatementRunsTheStatementOnTheApplicationsConnection(string statement, string log, string status, string values)
    {
        var output = Bm("action", "ExecuteStatementAction", "ProviderName=main", "Statement=" + statement);
        Assert.Contains(log, output);
        // The status is always the last thing in the output, so EndsWith checks the overall
        // outcome.
        Assert.EndsWith(status, output);
        Assert.Equal(values, Values());
    }

    [Fact]
    public void AnUnknownConnectionNameFails()
    {
        // "Other" matches neither connection, application-owned or global.
        var output = Bm("action", "ExecuteStatementAction", "ProviderName=Other", "Statement=SELECT 1");
        Assert.Contains("Error: There is no database connection named \"Other\".", output);
        Assert.EndsWith("Status: Failed", output);
    }

    [Fact]
    public void ExecuteScriptsRunsTheMatchingFilesInPathOrderAndStopsAtAFailure()
    {
        // The files are written out of name order. The action sorts them by path, runs a and b,
        // fails on c, and never reaches d even though d matches.
        Source("sql/b.sql", "INSERT INTO t (v) VALUES ('b')");
        Source("sql/a.sql", "INSERT INTO t (v) VALUES ('a')");
        Source("sql/c.sql", "INSERT INTO nowhere VALUES (1)");
        Source("sql/d.sql", "INSERT INTO t (v) VALUES ('d')");
        // The search pattern excludes notes.txt, which is why four script files are counted rather
        // than five.
        Source("sql/notes.txt", "not sql");
        var output = Bm("action", "ExecuteScriptsAction", "ProviderName=Main", "OverriddenSourceDirectory=sql", "SearchPattern=*.sql");
        Assert.Contains("Information: Executing 4 script files...", output);
        Assert.Contains("Debug: Executing c.sql...", output);
        Assert.EndsWith("Status: Failed", output);
        Assert.Equal("a,b", Values());
    }

    [Theory]
    [InlineData("true", "Warning: No scripts were found to execute.")]
    [InlineData("false", "Information: No scripts were found to execute.")]
    public void ExecuteScriptsWithoutMatchesOnlyLogs(string warn, string log)
    {
        // x.txt in the SRC root doesn't match *.sql, so no script runs and t stays empty.
        Source("x.txt", "INSERT INTO t (v) VALUES ('x')");
        // WarnIfNoScripts only changes the log level from Information to Warning. The action still
        // succeeds either way.
        var output = Bm("action", "ExecuteScriptsAction", "ProviderName=Main", "SearchPattern=*.sql", "WarnIfNoScripts=" + warn);
        Assert.Contains(log, output);
        Assert.EndsWith("Status: Succeeded", output);
        Assert.Null(Values());
    }

    [Fact]
    public void ExecuteChangeScriptsRunsThePendingScriptsUpToTheReleaseInOrderAndRecordsThem()
    {
        // InitializeDatabase=true creates the __ChangeScripts tracking table first. For release
        // 1.1, the 1.0 and 1.1 scripts are pending and the 1.2 script is left out, so three run: z
        // first from 1.0, then a web and b fill by name within 1.1.
        var output = Bm("action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main", "InitializeDatabase=true");
        Assert.Contains("Information: Running 3 Database Change Scripts...", output);
        Assert.Equal("z,a,b", Values());
        // Ordered by execution time, the recorded ids 2,3,1 follow the same release-then-name
        // order as the values.
        Assert.Equal("2,3,1", (string)Sql(Database, "SELECT string_agg(Script_Id::text, ',' ORDER BY Executed_Date) FROM __ChangeScripts WHERE Success_Indicator"));

        // The second run finds all three scripts recorded, so it runs none and t is unchanged.
        Assert.Contains("Information: Running 0 Database Change Scripts...", Bm("action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main"));
        Assert.Equal("z,a,b", Values());
    }

    /// <summary>
    /// With deployable Db, script "a web" (tied to deployable 1, Web) is skipped. Scripts without a
    /// deployable run under either deployable.
    /// </summary>
    [Theory]
    [InlineData("Db", "z,b", "Debug: Change script \"a web\" is associated with a different deployable than the containing action group and will not be run against this provider.")]
    [InlineData("Web", "z,a,b", "Debug: Executing a web")]
    public void ExecuteChangeScriptsSkipsTheScriptsOfOtherDeployables(string deployable, string values, string log)
    {
        Assert.Contains(log, Bm("--deployable", deployable, "action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main", "InitializeDatabase=true"));
        Assert.Equal(values, Values());
    }

    [Fact]
    public void ExecuteChangeScriptsOnAnUninitializedDatabaseRunsNothing()
    {
        var output = Bm("action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main");
        Assert.Contains("Error: The selected Database Connection (Main) has not been initialized", output);
        Assert.Null(Values());
        // Names are checked in lower case because PostgreSQL folds unquoted identifiers. The
        // failed run leaves no tracking table behind.
        Assert.Equal(false, Sql(Database, "SELECT to_regclass('__changescripts') IS NOT NULL"));
    }

    [Fact]
    public void AFailedChangeScriptIsRecordedAndNotRunAgain()
    {
        // Dropping t makes the very first script, z first from release 1.0, fail.
        Sql(Database, "DROP TABLE t");
        var output = Bm("action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main", "InitializeDatabase=true");
        Assert.Contains("Error: Change script \"z first\" failed: relation \"t\" does not exist", output);
        Assert.EndsWith("Status: Failed", output);
        // With t restored, the next run still reports 0 pending scripts and finds no successful
        // record. a web and b fill never ran successfully either.
        Sql(Database, "CREATE TABLE t (n SERIAL, v TEXT)");
        Assert.Contains("Information: Running 0 Database Change Scripts...", Bm("action", "ExecuteDatabaseChangeScriptsAction", "ProviderName=Main"));
        Assert.Equal(0L, Sql(Database, "SELECT count(*) FROM __ChangeScripts WHERE Success_Indicator"));
    }

    [Fact]
    public void BackupWritesTheFileThatRestoreBringsBack()
    {
        // The backup is written to SRC/bak/db.dump, a file in the source directory. The restore
        // later reads that same file back.
        Sql(Database, "INSERT INTO t (v) VALUES ('kept')");
        Assert.EndsWith("Status: Succeeded", Bm("action", "BackupDatabaseAction", "ProviderName=Main", "DbName=privobex_actions", "OverriddenSourceDirectory=bak", "BackupPath=db.dump"));
        Assert.True(new FileInfo(Path.Combine(this.work, "SRC", "bak", "db.dump")).Length > 0);

        // Only the restore can bring back "kept" after this delete, so the final Values check
        // proves the restore happened.
        Sql(Database, "DELETE FROM t; INSERT INTO t (v) VALUES ('lost')");
        Assert.EndsWith("Status: Succeeded", Bm("action", "RestoreDatabaseAction", "ProviderName=Main", "DbName=privobex_actions", "OverriddenSourceDirectory=bak", "BackupPath=db.dump"));
        Assert.Equal("kept", Values());
    }

    /// <summary>
    /// AllReleases=false exports only release 1.1's scripts, while true exports all four scripts
    /// into one folder per release.
    /// </summary>
    [Theory]
    [InlineData("false", "1.1/a web.sql", "1.1/b fill.sql")]
    [InlineData("true", "1.0/z first.sql", "1.1/a web.sql", "1.1/b fill.sql", "1.2/later.sql")]
    public void ExportChangeScriptsWritesEachScriptIntoItsReleaseFolder(string allReleases, params string[] files)
    {
        Assert.EndsWith("Status: Succeeded", Bm("action", "DownloadChangeScriptsAction", "OverriddenTargetDirectory=scripts", "AllReleases=" + allReleases));
        var target = Path.Combine(this.work, "TRG", "scripts");
        // Strips the target prefix and its separator, and sorts ordinally so that "1.0" comes
        // before "1.1".
        Assert.Equal(files, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => f.Substring(target.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
        Assert.Equal("INSERT INTO t (v) VALUES ('b')", File.ReadAllText(Path.Combine(target, "1.1", "b fill.sql")));
    }

    [Fact]
    public void ExportChangeScriptsGivesClashingNamesADash()
    {
        // Renames "b fill" to "x/y" and "a web" to "x-y". The slash becomes a dash, so both map to
        // x-y.sql; the script written second gets an extra trailing dash.
        var json = File.ReadAllText(this.data).Replace("\"b fill\"", "\"x/y\"").Replace("\"a web\"", "\"x-y\"");
        File.WriteAllText(this.data, json);
        // Without OverriddenTargetDirectory the release folders land directly under TRG.
        Bm("action", "DownloadChangeScriptsAction", "TextEncoding=utf-16");
        var folder = Path.Combine(this.work, "TRG", "1.1");
        Assert.Equal(new[] { "x-y.sql", "x-y.sql-" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        // utf-16 matches Encoding.Unicode, and the dashed file holds a web's statement.
        Assert.Equal("INSERT INTO t (v) VALUES ('a')", File.ReadAllText(Path.Combine(folder, "x-y.sql-"), System.Text.Encoding.Unicode));
    }

    [Fact]
    public void TheDatabaseUpdaterRunsThePackagedChangeScriptsAndTheAdditionalOnesEachTime()
    {
        Source("more/extra.sql", "INSERT INTO t (v) VALUES ('extra')");
        // Packages for deployable Db with an explicit provider type and connection string, adding
        // SRC/more/extra.sql as an additional script.
        Assert.EndsWith("Status: Succeeded", Bm("--deployable", "Db", "action", "PackageChangeScriptsAction", "ProviderType=" + Provider, "ConnectionString=" + Database,
            "IncludeAdditionalScriptFiles=true", "OverriddenSourceDirectory=more", "OverriddenTargetDirectory=out", "ExecutableName=update.exe"));
        var exe = Path.Combine(this.work, "TRG", "out", "update.exe");

        // Without --init the updater exits with 255, which the sbyte cast in Updater reads as -1.
        Assert.Equal((-1, "Could not update: database not initialized."), Updater(exe, "UPDATE"));
        Assert.Equal((0, ""), Updater(exe, "UPDATE", "--init=yes"));
        Assert.Equal((0, ""), Updater(exe, "UPDATE"));
        // Of the packaged scripts, a web is left out for Db, so z and b run once. extra runs on
        // both of the successful UPDATE runs, giving two rows of "extra".
        Assert.Equal("z,b,extra,extra", Values());
        Assert.Equal((0, ""), Updater(exe, "LIST"));
    }

    [Fact]
    public void TheUpdaterOfAnOlderActionTakesTheNamedConnectionsType()
    {
        // Takes the provider type and connection string from the connection named Main. With no
        // ExecutableName the updater is bmdbupdate.exe at the TRG root, and with no deployable all
        // three scripts run.
        Assert.EndsWith("Status: Succeeded", Bm("action", "PackageChangeScriptsAction", "ProviderName=Main", "UseProviderConnectionString=true"));
        Assert.Equal((0, ""), Updater(Path.Combine(this.work, "TRG", "bmdbupdate.exe"), "UPDATE", "--init=y"));
        Assert.Equal("z,a,b", Values());
    }

    /// <summary>Runs the updater with mono; its exit code (as a signed byte) and its error output.</summary>
    private static (int, string) Updater(string exe, params string[] args)
    {
        // Quoting each argument keeps values with spaces together as one argument. Both output
        // streams are redirected so they can be read here.
        var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        // It references the plug-in and host assemblies instead of carrying them.
        startInfo.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(typeof(DatabaseActionTests).Assembly.Location);
        using var process = Process.Start(startInfo);
        // Standard output is read to the end and discarded. Only the error stream is returned.
        process.StandardOutput.ReadToEnd();
        string errors = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit();
        // Process exit codes run from 0 to 255 here, so the cast maps 255 to -1 and leaves small
        // codes unchanged.
        return ((sbyte)process.ExitCode, errors);
    }

    /// <summary>
    /// The edit verb renders each editor, then prints the properties it reads back. Booleans read
    /// back as "True"/"False", and the backup editors show the combined path "/b/d.bak".
    /// </summary>
    [Theory]
    [InlineData("ExecuteStatementAction ProviderName=Main Statement=SELECT", "<option value=\"Main\"></option>", "ProviderName=Main", "Statement=SELECT")]
    [InlineData("ExecuteScriptsAction ProviderName=Main SearchPattern=*.sql WarnIfNoScripts=false", "SearchPattern=*.sql", "WarnIfNoScripts=False")]
    [InlineData("ExecuteDatabaseChangeScriptsAction ProviderName=Main InitializeDatabase=true", "checked=\"checked\"", "InitializeDatabase=True")]
    [InlineData("BackupDatabaseAction ProviderName=Main DbName=d BackupPath=d.bak OverriddenSourceDirectory=/b", "value=\"/b/d.bak\"", "BackupPath=d.bak", "DbName=d", "OverriddenSourceDirectory=/b")]
    [InlineData("RestoreDatabaseAction ProviderName=Main DbName=d BackupPath=d.bak OverriddenSourceDirectory=/b", "value=\"/b/d.bak\"", "BackupPath=d.bak", "OverriddenSourceDirectory=/b")]
    [InlineData("DownloadChangeScriptsAction AllReleases=true TextEncoding=utf-16", "<option selected=\"selected\" value=\"utf-16\">", "AllReleases=True", "TextEncoding=utf-16")]
    [InlineData("PackageChangeScriptsAction ProviderType=" + Provider + " ConnectionString=cs OverriddenTargetDirectory=/o ExecutableName=u.exe",
        "\"text\":\"PostgreSQL\"", "ConnectionString=cs", "ExecutableName=u.exe", "OverriddenTargetDirectory=/o", "ProviderType=" + Provider)]
    public void EditorsRenderAndReadBackTheirAction(string args, params string[] expected)
    {
        // Splitting on spaces means no argument value here may contain a space, and the Provider
        // constant has none.
        var output = Bm(("edit " + args).Split(' '));
        foreach (var text in expected)
            Assert.Contains(text, output);
    }
}
