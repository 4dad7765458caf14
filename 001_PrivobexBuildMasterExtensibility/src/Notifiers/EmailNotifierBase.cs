/*
 * Base for notifiers that send email. When an event arrives, subclasses write the subject, the
 * plain-text body and the HTML body. This class then builds a multipart message with an embedded
 * logo and sends it. A subclass must prepare the context that all three builders read before
 * calling base.EventOccured.
 */
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Web;
using System.Xml.Serialization;
using System.Xml.XPath;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Web;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public abstract class EmailNotifierBase : NotifierBase
    {
        /// <summary>
        /// Comma-separated list as saved by the editor; MailAddressCollection.Add parses such a
        /// list into separate recipients.
        /// </summary>
        [Persistent]
        public string EmailAddresses { get; set; }

        protected abstract void BuildSubject(NotificationContext context, TextWriter writer);
        protected abstract void BuildTextBody(NotificationContext context, TextWriter writer);
        protected abstract void BuildHtmlBody(NotificationContext context, TextWriter writer);

        /// <summary>
        /// Virtual so a subclass can change delivery; by default a new BuildMaster SMTP client is
        /// created for each message.
        /// </summary>
        protected virtual void SendMailMessage(NotificationContext context, MailMessage message)
        {
            var client = new BuildMasterSmtpClient();
            client.Send(message);
        }

        public override void EventOccured(NotificationContext context)
        {
            MailMessage message = new MailMessage();

            StringWriter html = new StringWriter();
            // All three parts are written to memory before the message is filled, so a builder
            // that throws stops the send.
            this.BuildHtmlBody(context, html);

            StringWriter text = new StringWriter();
            this.BuildTextBody(context, text);

            StringWriter subj = new StringWriter();
            this.BuildSubject(context, subj);

            // To line & Mail Subject
            message.To.Add(this.EmailAddresses);
            message.From = new MailAddress(CoreExConfig.EmailFromAddress);
            message.Subject = subj.ToString();

            // The plain-text view is added before the HTML view; under multipart/alternative rules
            // the last part is the preferred one.
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(text.ToString(), new ContentType("text/plain")));
            var htmlView = AlternateView.CreateAlternateViewFromString(html.ToString(), new ContentType("text/html"));
            // The logo travels inside the message as a linked resource, which HTML can reference
            // as cid:BuildMasterLogo.
            var logo = new LinkedResource(this.BuildMasterLogoStream)
            {
                ContentId = "BuildMasterLogo",
                ContentType = new ContentType("image/png")
            };

            htmlView.LinkedResources.Add(logo);
            message.AlternateViews.Add(htmlView);


            this.SendMailMessage(context, message);
        }

        private Stream BuildMasterLogoStream
        {
            get
            {
                // Reads the PNG embedded in this assembly under this exact resource name, opening
                // a new stream on each access.
                return typeof(EmailNotifierBase).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Extensibility.Notifiers.BuildMasterHeaderLogo.png");
            }
        }
    }
}
