/*
 * Removes the installed program as UninstallOptions describes. The install folder always goes; the
 * packages folder and the PostgreSQL database go only when their flags are set. Steps run in that
 * order, and an exception in one stops the later ones.
 */
using System.IO;
using Npgsql;

namespace Privobex.ProGet.Uninstaller
{
    public static class UninstallProGetTask
    {
        // Anything already gone (a missing folder or database) is skipped.
        public static void Uninstall(UninstallOptions options)
        {
            DeleteFolder(options.InstallFolder);

            if (options.DeletePackages)
                DeleteFolder(options.PackagesFolder);

            if (options.DeleteDatabase)
                DropDatabase(options.ConnectionString);
        }

        private static void DeleteFolder(string path)
        {
            // Directory.Exists is false for a null or empty path, so an unset folder setting is
            // skipped. Passing true removes all contents.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        // A database cannot drop itself, so this connects to the server's maintenance database.
        private static void DropDatabase(string connectionString)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // The name is quoted before Database is switched, so the statement still names the
            // original database, even one with spaces or quotes in its name.
            var database = new NpgsqlCommandBuilder().QuoteIdentifier(builder.Database);
            builder.Database = "postgres";

            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            using (var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
