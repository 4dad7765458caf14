// Plain stand-in of the host's SDK: the base of variable types (their settings are [Persistent] properties).
namespace Privobex.BuildMaster.Extensibility.Variables
{
    public abstract partial class VariableBase
    {
    }
}
