// Plain stand-in of a database extension (outside code): a PostgreSQL connection through Npgsql. Statements run on the
// server; change scripts are recorded in the table __ChangeScripts of the database; backup and restore run pg_dump and
// pg_restore (custom format) with the connection's host, port, user and password.
using System.ComponentModel;
using System.Diagnostics;
using Npgsql;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Providers.Database
{
    [DisplayName("PostgreSQL")]
    public sealed class PostgreSqlDatabaseProvider : DatabaseProviderBase, IChangeScriptProvider, IChangeScriptExecuter, IBackupRestore
    {
        private NpgsqlConnection openConnection;

        public override Task ExecuteQueryAsync(string query) => this.RunAsync(c => new NpgsqlCommand(query, c).ExecuteNonQueryAsync());

        public async Task<ChangeScriptState> GetStateAsync(CancellationToken cancellationToken)
        {
            var records = new List<ChangeScriptExecutionRecord>();
            if (!await this.IsInitializedAsync())
                return new ChangeScriptState(false, records);
            await this.RunAsync(async c =>
            {
                using var reader = await new NpgsqlCommand("SELECT Script_Id, Numeric_Release_Number, Script_Guid, Script_Name, Executed_Date, Success_Indicator FROM __ChangeScripts ORDER BY Executed_Date", c).ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    records.Add(new ChangeScriptExecutionRecord
                    {
                        Id = new ChangeScriptId(reader.GetInt32(0), reader.GetInt64(1), reader.GetGuid(2)),
                        Name = reader.GetString(3),
                        ExecutionDate = reader.GetDateTime(4),
                        SuccessfullyExecuted = reader.GetBoolean(5)
                    });
                }
                return records;
            });
            return new ChangeScriptState(true, records);
        }

        public Task InitializeDatabaseAsync(CancellationToken cancellationToken) => this.ExecuteQueryAsync(
            "CREATE TABLE __ChangeScripts (Script_Id INT PRIMARY KEY, Numeric_Release_Number BIGINT NOT NULL, Script_Guid UUID NOT NULL, " +
            "Script_Name TEXT NOT NULL, Executed_Date TIMESTAMP NOT NULL, Success_Indicator BOOLEAN NOT NULL)");

        public Task ExecuteChangeScriptAsync(ChangeScriptId scriptId, string scriptName, string scriptText, CancellationToken cancellationToken) => this.RunChangeScriptAsync(scriptId, scriptName, scriptText);

        /// <summary>Runs the script in a transaction and records it; false when it failed (and was rolled back).</summary>
        private Task<bool> RunChangeScriptAsync(ChangeScriptId scriptId, string scriptName, string scriptText) => this.RunAsync(async c =>
        {
            bool success = true;
            using (var transaction = c.BeginTransaction())
            {
                try
                {
                    await new NpgsqlCommand(scriptText, c, transaction).ExecuteNonQueryAsync();
                    await transaction.CommitAsync();
                }
                catch (PostgresException ex)
                {
                    await transaction.RollbackAsync();
                    this.LogError($"Change script \"{scriptName}\" failed: {ex.MessageText}");
                    success = false;
                }
            }

            var record = new NpgsqlCommand("INSERT INTO __ChangeScripts VALUES (@id, @release, @guid, @name, now() AT TIME ZONE 'UTC', @success)", c);
            record.Parameters.AddWithValue("id", scriptId.ScriptId);
            record.Parameters.AddWithValue("release", scriptId.NumericReleaseNumber);
            record.Parameters.AddWithValue("guid", scriptId.Guid);
            record.Parameters.AddWithValue("name", scriptName);
            record.Parameters.AddWithValue("success", success);
            await record.ExecuteNonQueryAsync();
            return success;
        });

        public Task BackupDatabaseAsync(string databaseName, string destinationPath, CancellationToken cancellationToken) =>
            this.RunToolAsync("pg_dump", databaseName, "--format=custom", "--file=" + destinationPath);

        public Task RestoreDatabaseAsync(string databaseName, string sourcePath) =>
            this.RunToolAsync("pg_restore", databaseName, "--clean", "--if-exists", "--no-owner", sourcePath);

        public override void OpenConnection()
        {
            this.openConnection = this.Connect();
            this.openConnection.Open();
        }

        public override void CloseConnection()
        {
            this.openConnection?.Dispose();
            this.openConnection = null;
        }

        public override void Dispose() => this.CloseConnection();

        public override void ExecuteQuery(string query) => this.ExecuteQueryAsync(query).GetAwaiter().GetResult();
        public bool IsDatabaseInitialized() => this.IsInitializedAsync().GetAwaiter().GetResult();
        public void InitializeDatabase() => this.InitializeDatabaseAsync(CancellationToken.None).GetAwaiter().GetResult();
        public long GetSchemaVersion() => this.GetStateAsync(CancellationToken.None).GetAwaiter().GetResult().Scripts
            .Where(s => s.SuccessfullyExecuted).Select(s => s.Id.NumericReleaseNumber).DefaultIfEmpty().Max();

        public ChangeScriptHistory[] GetChangeHistory() => this.GetStateAsync(CancellationToken.None).GetAwaiter().GetResult().Scripts
            .Select(s => new ChangeScriptHistory { ScriptId = s.Id.ScriptId, Name = s.Name, ExecutionDate = s.ExecutionDate, SuccessfullyExecuted = s.SuccessfullyExecuted })
            .ToArray();

        /// <summary>The log of a failed script is what it logged.</summary>
        public ExecutionResult ExecuteChangeScript(long numericReleaseNumber, int scriptId, string scriptName, string scriptText)
        {
            var log = new List<string>();
            EventHandler<IMessage> collect = (s, e) => log.Add(e.Message);
            this.MessageLogged += collect;
            try
            {
                return this.RunChangeScriptAsync(new ChangeScriptId(scriptId, numericReleaseNumber, Guid.Empty), scriptName, scriptText).GetAwaiter().GetResult()
                    ? new ExecutionResult(ExecutionResult.Results.Success, scriptName + " executed.")
                    : new ExecutionResult(ExecutionResult.Results.Failed, string.Join(Environment.NewLine, log));
            }
            finally
            {
                this.MessageLogged -= collect;
            }
        }

        private Task<bool> IsInitializedAsync() => this.RunAsync(async c => await new NpgsqlCommand("SELECT to_regclass('__changescripts') IS NOT NULL", c).ExecuteScalarAsync() is true);

        private NpgsqlConnection Connect()
        {
            var connection = new NpgsqlConnection(this.ConnectionString);
            connection.Notice += (s, e) => this.LogInformation(e.Notice.MessageText);
            return connection;
        }

        /// <summary>Runs the work on the open connection, else on a new one.</summary>
        private async Task<T> RunAsync<T>(Func<NpgsqlConnection, Task<T>> work)
        {
            if (this.openConnection != null)
                return await work(this.openConnection);
            using var connection = this.Connect();
            await connection.OpenAsync();
            return await work(connection);
        }

        /// <summary>Runs a PostgreSQL client program on the database; its error output is the failure's message.</summary>
        private async Task RunToolAsync(string program, string databaseName, params string[] args)
        {
            var builder = new NpgsqlConnectionStringBuilder(this.ConnectionString);
            var startInfo = new ProcessStartInfo(program, string.Join(" ", new[] { "--host=" + builder.Host, "--port=" + builder.Port, "--username=" + builder.Username, "--dbname=" + databaseName }.Concat(args).Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["PGPASSWORD"] = builder.Password;
            using var process = Process.Start(startInfo);
            string errors = await process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{program} exited with code {process.ExitCode}: {errors.Trim()}");
        }

        private static string Quote(string arg) => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
