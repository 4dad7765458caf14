using System;
using System.Collections.Generic;
using System.Data;
using Privobex.Data;
using Npgsql;

namespace Privobex.Postgres
{
    public class PostgresDataFactory : DatabaseFactory
    {
        /// <summary>
        /// Executes a stored procedure that does not return any data.
        /// </summary>
        /// <param name="storedProcName">Name of stored procedure.</param>
        /// <param name="parameters">Parameters to pass to stored procedure.</param>
        public override void ExecuteNonQuery(string storedProcName, IList<GenericDbParameter> parameters)
        {
            using (var command = CreateCommand(storedProcName, parameters))
            {
                try
                {
                    command.Connection.Open();
                    using (var tran = command.Connection.BeginTransaction())
                    {
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                        tran.Commit();
                        // Output values are copied back only after the commit succeeds; if the
                        // commit throws, the caller's parameters are left unchanged.
                        AssignOutParameters(parameters, command.Parameters);
                    }
                }
                finally
                {
                    // The connection is created inside CreateCommand and is not disposed with the
                    // command, so it is released here explicitly.
                    command.Connection.Dispose();
                }
            }
        }
        /// <summary>
        /// Executes a stored procedure that returns one or more result data sets, and returns a data result reader.
        /// </summary>
        /// <param name="storedProcName">Name of stored procedure.</param>
        /// <param name="parameters">Parameters to pass to stored procedure.</param>
        /// <returns>A <see cref="IDbDataResult"/> that can be used to read the result data.</returns>
        public override IDbDataResult ExecuteReader(string storedProcName, IList<GenericDbParameter> parameters)
        {
            var command = CreateCommand(storedProcName, parameters);
            try
            {
                if (command.Connection.State == ConnectionState.Closed)
                    command.Connection.Open();

                // The connection is left open here; from this point the returned result is
                // responsible for it and for the command.
                return new DbDataResult(command);
            }
            catch
            {
                if (command.Connection != null) command.Connection.Dispose();
                command.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Executes a stored procedure that returns one or more result data sets, and returns a <see cref="DataSet"/> containing the results.
        /// </summary>
        /// <param name="storedProcName">Name of stored procedure.</param>
        /// <param name="tableNames">List of names to use for the result sets in the result <see cref="DataSet"/>.</param>
        /// <param name="parameters">Parameters to pass to stored procedure.</param>
        /// <returns><see cref="DataSet"/> containing the result sets from the executed stored procedure.</returns>
        public override DataSet ExecuteDataSet(string storedProcName, string[] tableNames, IList<GenericDbParameter> parameters)
        {
            using (var command = CreateCommand(storedProcName, parameters))
            {
                try
                {
                    command.Connection.Open();
                    using (var tran = command.Connection.BeginTransaction())
                    {
                        command.Transaction = tran;
                        using (var reader = command.ExecuteReader())
                        {
                            var table = new DataSet();
                            // Result sets are matched to tableNames in order, and Upsert merges
                            // rows that share a primary key.
                            table.Load(reader, LoadOption.Upsert, tableNames);
                            tran.Commit();
                            // Output values are read after the reader has been consumed and the
                            // transaction committed.
                            AssignOutParameters(parameters, command.Parameters);
                            return table;
                        }
                    }
                }
                finally
                {
                    command.Connection.Dispose();
                }
            }
        }

        private NpgsqlCommand CreateCommand(string storedProcName, IEnumerable<GenericDbParameter> parameters)
        {
            var command = new NpgsqlCommand
            {
                CommandText = '"' + storedProcName + '"',
                Connection = new NpgsqlConnection(GetConnectionString()),
                CommandType = CommandType.StoredProcedure
            };
            // When Timeout is null, the command keeps its default timeout.
            if (this.Timeout != null) command.CommandTimeout = this.Timeout.Value;

            foreach (var p in parameters)
            {
                command.Parameters.Add(
                    new NpgsqlParameter
                    {
                        ParameterName = p.Name.ToLowerInvariant().TrimStart('@'),
                        DbType = p.DbType,
                        Size = p.Size,
                        Direction = p.Direction,
                        Value = p.Value
                    }
                );
            }

            // When a user name is set, it is appended after the caller's parameters as
            // "session_user_name", so the called procedure must accept that extra argument.
            if (!string.IsNullOrEmpty(this.UserName))
            {
                command.Parameters.Add(
                    new NpgsqlParameter
                    {
                        ParameterName = "session_user_name",
                        DbType = DbType.String,
                        Size = 255,
                        Direction = ParameterDirection.Input,
                        Value = this.UserName
                    }
                );
            }

            return command;
        }
    }
}
