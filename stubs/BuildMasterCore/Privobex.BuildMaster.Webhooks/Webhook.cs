// Plain stand-in of the host's webhook SDK (Privobex.BuildMaster.Webhooks): not the real server.
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Webhooks
{
    /// <summary>A webhook: the server hands it each request posted to its URL, with the webhook's row.</summary>
    public abstract partial class Webhook
    {
        [Persistent]
        public string SecretToken { get; set; }

        public abstract Task ProcessRequestAsync(AhHttpContext context, Webhooks_Extended webhookData);
    }
}
