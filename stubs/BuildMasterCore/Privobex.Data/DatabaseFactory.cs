// Plain stand-in of the host's data library (Privobex.Data): the base of the data factories that run stored procedures.
using System.Data;

namespace Privobex.Data;

public abstract class DatabaseFactory
{
    public string ConnectionString { get; set; }
    /// <summary>Command timeout in seconds; null keeps the driver's default.</summary>
    public int? Timeout { get; set; }
    /// <summary>The user the procedures run for; null or empty for none.</summary>
    public string UserName { get; set; }

    public abstract void ExecuteNonQuery(string storedProcName, IList<GenericDbParameter> parameters);
    public abstract IDbDataResult ExecuteReader(string storedProcName, IList<GenericDbParameter> parameters);
    public abstract DataSet ExecuteDataSet(string storedProcName, string[] tableNames, IList<GenericDbParameter> parameters);

    protected virtual string GetConnectionString() => this.ConnectionString;

    /// <summary>Copies the values of output, input-output and return parameters back to the caller's parameters (same order).</summary>
    protected static void AssignOutParameters(IList<GenericDbParameter> parameters, IDataParameterCollection dbParameters)
    {
        for (int i = 0; i < parameters.Count; i++)
        {
            if (parameters[i].Direction != ParameterDirection.Input)
                parameters[i].Value = ((IDataParameter)dbParameters[i]).Value;
        }
    }
}
