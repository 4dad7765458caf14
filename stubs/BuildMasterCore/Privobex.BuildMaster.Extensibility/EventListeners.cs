// Plain stand-in of the host's event listener SDK (Privobex.BuildMaster.Extensibility): the server hands each event that
// occurs to the listeners whose event codes include it; a listener logs to the server's log, an e-mail listener mails its
// addresses (else its owner).
using System.Net.Mail;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility
{
    public sealed partial class ExtensionComponentDescription : RichDescription
    {
        public ExtensionComponentDescription(params object[] content) : base(content) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class EventListenerPropertiesAttribute : Attribute
    {
        public EventListenerPropertiesAttribute() { }
        public EventListenerPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; }
        public string Description { get; }
        public bool RequiresManageAllPrivileges { get; set; }
    }

    public abstract partial class EventListenerBase : ILogSink
    {
        /// <summary>Codes of the events this listener gets.</summary>
        public abstract IEnumerable<string> GetEventTypes();
        public abstract void EventOccurred(BuildMasterEvent eventDetails);
        public virtual ExtensionComponentDescription GetCustomDescription() => null;

        /// <summary>The listener's messages, to the server's log.</summary>
        public event EventHandler<IMessage> MessageLogged;
        public void Log(IMessage message) => this.MessageLogged?.Invoke(this, message);
    }

    /// <summary>A listener of one event, by its class.</summary>
    public abstract partial class EventListenerBase<TEvent> : EventListenerBase where TEvent : BuildMasterEvent
    {
        public override IEnumerable<string> GetEventTypes() => new[] { (string)typeof(TEvent).GetField("EventCode").GetValue(null) };
        public sealed override void EventOccurred(BuildMasterEvent eventDetails) => this.EventOccurred((TEvent)eventDetails);
        public abstract void EventOccurred(TEvent eventDetails);
    }

    public abstract partial class EmailEventListenerBase<TEvent> : EventListenerBase<TEvent> where TEvent : BuildMasterEvent
    {
        [Persistent]
        public string[] EmailAddresses { get; set; }
        /// <summary>The user who set the listener up.</summary>
        public string OwnerUsername { get; set; }

        public new virtual RichDescription GetCustomDescription() => null;

        /// <summary>The listener's addresses, else its owner's.</summary>
        protected string[] Recipients => this.EmailAddresses?.Length > 0 ? this.EmailAddresses
            : new[] { WebUserContext.GetUserDirectory(CoreExConfig.UserDirectoryId).TryGetUser(this.OwnerUsername)?.EmailAddress }.Where(a => !string.IsNullOrEmpty(a)).ToArray();

        /// <summary>Mails a message with a text and an HTML view.</summary>
        protected void SendMail(IEnumerable<string> to, string subject, string textBody, string htmlBody, params Attachment[] attachments)
        {
            if (!to.Any())
                throw new InvalidOperationException("No e-mail address to send to.");
            using var message = new MailMessage { From = new MailAddress(CoreExConfig.EmailFromAddress), Subject = subject };
            message.To.Add(string.Join(",", to));
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(textBody, null, "text/plain"));
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html"));
            foreach (var attachment in attachments)
                message.Attachments.Add(attachment);
            new BuildMasterSmtpClient().Send(message);
        }
    }
}
