/*
 * Checks that the uninstall routine always removes the install folder, and removes packages and
 * the database only when the options ask. Every test instance gets its own folder under the temp
 * path, and Dispose deletes whatever is left of it. The database checks open a fresh server
 * connection for each statement through Sql.
 */
using System;
using System.IO;
using Npgsql;
using Privobex.ProGet.Uninstaller;
using Xunit;

public class UninstallProGetTaskTests : IDisposable
{
    // A server on loopback; PRIVOBEX_TEST_PG overrides it.
    private static readonly string Server = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_PG")
        ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
    // Mixed case, so only a quoted name finds it.
    private const string Database = "ProGet_Uninstall_Test";
    /// <summary>
    /// DDL needs the quoted form to keep the mixed case. DatabaseExists passes the bare name as a
    /// parameter instead.
    /// </summary>
    private const string Quoted = "\"" + Database + "\"";

    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly UninstallOptions options;

    public UninstallProGetTaskTests()
    {
        options = new UninstallOptions
        {
            InstallFolder = Path.Combine(root, "ProGet"),
            PackagesFolder = Path.Combine(root, "Packages"),
            ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = Database }.ConnectionString
        };
    }

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RemovesFilesAndPackagesAsOptionsSay(bool deletePackages)
    {
        // Empty files are enough, since only whether they exist is checked.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(options.InstallFolder).FullName, "ProGet.Service.exe"), "");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(options.PackagesFolder).FullName, "a.nupkg"), "");
        options.DeletePackages = deletePackages;

        UninstallProGetTask.Uninstall(options);

        Assert.False(Directory.Exists(options.InstallFolder));
        // The package file survives exactly when DeletePackages is false.
        Assert.Equal(!deletePackages, File.Exists(Path.Combine(options.PackagesFolder, "a.nupkg")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DropsDatabaseAsOptionsSay(bool deleteDatabase)
    {
        // Dropping first clears a copy left by an earlier failed run, which would make CREATE
        // fail.
        Sql($"DROP DATABASE IF EXISTS {Quoted}");
        Sql($"CREATE DATABASE {Quoted}");
        options.DeleteDatabase = deleteDatabase;

        UninstallProGetTask.Uninstall(options);

        Assert.Equal(!deleteDatabase, DatabaseExists());
        // This cleans up the case where the database was kept.
        Sql($"DROP DATABASE IF EXISTS {Quoted}");
    }

    [Fact]
    public void AlreadyGoneIsSkipped()
    {
        // Neither folders nor database exist here, so Uninstall has to pass over all three without
        // throwing.
        Sql($"DROP DATABASE IF EXISTS {Quoted}");
        options.DeletePackages = options.DeleteDatabase = true;

        UninstallProGetTask.Uninstall(options);

        Assert.False(Directory.Exists(root));
        Assert.False(DatabaseExists());
    }

    private static bool DatabaseExists() =>
        (long)Sql("SELECT count(*) FROM pg_database WHERE datname = @name", Database) == 1;

    private static object Sql(string sql, string name = null)
    {
        // The connection uses Server, not options.ConnectionString, so the statements do not run
        // inside the database they drop.
        using (var connection = new NpgsqlConnection(Server))
        using (var command = new NpgsqlCommand(sql, connection))
        {
            // The parameter is bound only when a name is given; the DDL calls pass none.
            if (name != null)
                command.Parameters.AddWithValue("name", name);
            connection.Open();
            return command.ExecuteScalar();
        }
    }
}
