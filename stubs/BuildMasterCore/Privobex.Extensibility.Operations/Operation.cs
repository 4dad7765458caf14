// Plain stand-in of the host's SDK (Privobex.Extensibility.Operations): the base of operations.
namespace Privobex.Extensibility.Operations
{
    public abstract partial class Operation
    {
    }
}
