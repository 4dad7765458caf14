// Plain stand-in of the host's SDK (Privobex.Extensibility.DatabaseConnections): the base of database connection types.
namespace Privobex.Extensibility.DatabaseConnections
{
    public abstract partial class DatabaseConnection
    {
    }
}
