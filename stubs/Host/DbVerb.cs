// The short host program (bmhost): the db verb runs one stored procedure through the PostgreSQL data factory.
using System.Data;
using System.IO;
using Privobex.Data;
using Privobex.Postgres;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>db --connection CS [--user NAME] FUNCTION [name[:DbType]=value ...] [--out name[:DbType] ...]</summary>
    private static int Db(HostOptions options, string[] args, TextWriter output)
    {
        var factory = new PostgresDataFactory();
        string function = null;
        var parameters = new List<GenericDbParameter>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--connection") factory.ConnectionString = args[++i];
            else if (args[i] == "--user") factory.UserName = args[++i];
            else if (args[i] == "--out") parameters.Add(DbParameter(args[++i], null, ParameterDirection.Output));
            else if (function == null) function = args[i];
            else
            {
                var pair = args[i].Split(new[] { '=' }, 2);
                parameters.Add(DbParameter(pair[0], pair[1], ParameterDirection.Input));
            }
        }

        var data = factory.ExecuteDataSet(function, new[] { function }, parameters);
        foreach (DataTable table in data.Tables)
        {
            output.WriteLine("[" + table.TableName + "]");
            output.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
                output.WriteLine(string.Join("\t", row.ItemArray));
        }
        foreach (var p in parameters.Where(p => p.Direction == ParameterDirection.Output))
            output.WriteLine(p.Name + " = " + p.Value);
        return 0;
    }

    /// <summary>"name" or "name:Int32" (a DbType that is also a System type; String when not given).</summary>
    private static GenericDbParameter DbParameter(string spec, string value, ParameterDirection direction)
    {
        var parts = spec.Split(':');
        var type = parts.Length > 1 ? parts[1] : "String";
        return new GenericDbParameter
        {
            Name = parts[0],
            DbType = (DbType)Enum.Parse(typeof(DbType), type),
            Direction = direction,
            Value = value == null ? null : Convert.ChangeType(value, Type.GetType("System." + type))
        };
    }
}
