// Plain stand-in of the host's provider proxies (Privobex.BuildMaster.Proxies): the provider runs in this process.
namespace Privobex.BuildMaster.Proxies
{
    public sealed partial class ProxiedProvider : IDisposable
    {
        private readonly object provider;
        public ProxiedProvider(object provider) => this.provider = provider;

        /// <summary>The provider as that service, or null when it does not offer it.</summary>
        public T TryGetService<T>() where T : class => this.provider as T;

        public void Dispose() => (this.provider as IDisposable)?.Dispose();
    }
}
