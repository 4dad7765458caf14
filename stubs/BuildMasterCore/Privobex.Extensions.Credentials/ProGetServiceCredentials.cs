// Plain stand-in of the ProGet extension's credential type: the URL of a ProGet server and its API key.
using System.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.ProGet;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials
{
    [ScriptAlias("ProGet")]
    public sealed partial class ProGetServiceCredentials : ResourceCredentials
    {
        [Persistent]
        public string ServiceUrl { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString ApiKey { get; set; }

        public ProGetClient GetClient() => new ProGetClient(this.ServiceUrl, AH.Unprotect(this.ApiKey));
    }
}
