/*
 * Pairs a pooled connection with an integer token, and is covariant in the connection type.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    interface IPooledConnection<out TConnection>
    {
        TConnection Connection { get; }
        int Token { get; }
    }
}
