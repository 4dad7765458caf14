// Plain stand-in of the host's SDK (legacy actions): an action saved with the name of its provider instead of its id.
namespace Privobex.BuildMaster.Extensibility.Actions
{
    public abstract partial class ProviderBasedAction<TProvider>
    {
        [Privobex.Serialization.Persistent]
        public string ProviderName { get; set; }
    }
}
