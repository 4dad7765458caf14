// Plain stand-in of the host's mail sender (Privobex.BuildMaster.Web): sends through the server's SMTP setting, which
// here is a pickup folder (each message becomes an .eml file).
using System.IO;
using System.Net.Mail;
using Privobex.BuildMaster.Configuration;

namespace Privobex.BuildMaster.Web
{
    public sealed partial class BuildMasterSmtpClient
    {
        public void Send(MailMessage message)
        {
            var folder = CoreExConfig.SmtpPickupDirectory ?? throw new InvalidOperationException("No SMTP server is configured.");
            Directory.CreateDirectory(folder);
            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Path.GetFullPath(folder) };
            client.Send(message);
        }
    }
}
