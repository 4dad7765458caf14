// Plain stand-in of the host's SDK (Privobex.BuildMaster.Extensibility): the name of a loaded extension.
namespace Privobex.BuildMaster.Extensibility
{
    public static partial class ExtensionsManager
    {
        public sealed partial class Extension
        {
            public string Name => this.Assembly?.GetName().Name;
        }
    }
}
