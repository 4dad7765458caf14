// Plain stand-in of the host's data library (Privobex.Data): the result of a stored procedure read through a reader.
using System.Data;
using System.Data.Common;

namespace Privobex.Data;

/// <summary>Result sets of a stored procedure; disposing it closes the reader, the command and its connection.</summary>
public interface IDbDataResult : IDisposable
{
    IDataReader Reader { get; }
}

public sealed class DbDataResult : IDbDataResult
{
    private readonly DbCommand command;

    /// <summary>Executes the command; the result owns the command and its connection from then on.</summary>
    public DbDataResult(DbCommand command)
    {
        this.command = command;
        this.Reader = command.ExecuteReader();
    }

    public IDataReader Reader { get; }

    public void Dispose()
    {
        this.Reader.Dispose();
        var connection = this.command.Connection;
        this.command.Dispose();
        connection?.Dispose();
    }
}
