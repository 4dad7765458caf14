// Plain stand-in of the host's data library (Privobex.Data): a stored procedure's parameter.
using System.Data;

namespace Privobex.Data;

public sealed class GenericDbParameter
{
    public string Name { get; set; }
    public DbType DbType { get; set; } = DbType.String;
    public int Size { get; set; }
    public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public object Value { get; set; }
}
