/*
 * Sends an HTTP request describing an event occurrence to a configured URL. The trigger subscribes
 * to the events named by its persisted event codes. On each occurrence it builds a body in
 * form-encoded, JSON or XML format from the event code, the description and every occurrence
 * detail. It then uploads that body with the configured method and a matching Content-Type header.
 * The editor collects the URL, method, content type and events, round-trips them through event
 * codes and enum names, and raises a warning before saving when the URL isn't absolute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General
{
    /// <summary>
    /// Implements a trigger that performs an HTTP request with the event details upon a specified event occurrence.
    /// </summary>
    [NotifierProperties("Publish Event Details", "Publishes event details of an event occurrence to a specified URL with a specified format.")]
    [CustomEditor(typeof(PublishEventDetailsTriggerEditor))]
    public sealed class PublishEventDetailsTrigger : NotifierBase, ITrigger
    {
        /// <summary>
        /// Gets or sets the events which will trigger this action.
        /// </summary>
        [Persistent]
        public string[] EventCodes { get; set; }
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        [Persistent]
        public string Url { get; set; }
        /// <summary>
        /// Gets or sets the HTTP method.
        /// </summary>
        [Persistent]
        public string HttpMethod { get; set; }
        /// <summary>
        /// Gets or sets the type of the body content.
        /// </summary>
        [Persistent]
        public ContentType BodyContentType { get; set; }
        /// <summary>
        /// Gets the event types that the NotifierBase subscribes to.
        /// </summary>
        public override EventType[] Events
        {
            get
            {
                // Reads EventCodes once into a local, so the null and length checks and the loop
                // all see the same array even if the property is reassigned meanwhile.
                var cheatingArray = this.EventCodes;
                // Null or empty codes give an empty array, so the trigger subscribes to nothing.
                if (cheatingArray == null || cheatingArray.Length == 0)
                    return new EventType[0];
                var toReturn = new EventType[cheatingArray.Length];
                for (int i = 0; i < cheatingArray.Length; i++)
                {
                    // Each code is mapped back to its EventType with EventTypes.FromCode, keeping
                    // the order of EventCodes; ToString relies on this to list descriptions.
                    toReturn[i] = EventTypes.FromCode(cheatingArray[i]);
                }
                return toReturn;
            }
        }
        /// <summary>
        /// Dispatches a notification describing the event.
        /// </summary>
        /// <param name="context">The context.</param>
        public override void EventOccured(NotificationContext context)
        {
            // The WebClient is disposed after a single upload; exceptions from the request aren't
            // caught here and leave this method.
            using (var webClient = new WebClient())
            {
                // The header is set before UploadData so the Content-Type matches the body GetBody
                // builds for the same BodyContentType.
                webClient.Headers[HttpRequestHeader.ContentType] = GetContentType(this.BodyContentType);
                webClient.UploadData(this.Url, this.HttpMethod, GetBody(context));
            }
        }

        /// <summary>
        /// Every format writes the event code, the event description, then each entry of
        /// OccurrenceDetails in enumeration order, with each value turned into text through
        /// ToString.
        /// </summary>
        private byte[] GetBody(NotificationContext context)
        {
            var sw = new StringWriter();
            if (BodyContentType == ContentType.FormUrlEncoded)
            {
                // Example: code "A", description "B c" and detail Id=7 give
                // "Event_Code=A&Event_Description=B+c&Id=7"; UrlEncode escapes keys and values so
                // an ampersand or equals sign inside them can't split a pair.
                sw.Write("Event_Code={0}&Event_Description={1}", HttpUtility.UrlEncode(context.Event.EventCode), HttpUtility.UrlEncode(context.Event.EventDescription));
                foreach (var item in context.OccurrenceDetails)
                {
                    sw.Write("&{0}={1}", HttpUtility.UrlEncode(item.Key), HttpUtility.UrlEncode(item.Value.ToString()));
                }
            }
            else if (BodyContentType == ContentType.Json)
            {
                // The doubled brace is the format-string escape for a literal "{"; the object is
                // left open so detail pairs can be appended, and the closing brace is written
                // after the loop.
                sw.Write("{{ \"Event_Code\" : \"{0}\", \"Event_Description\" : \"{1}\" "
                    , Util.JavaScript.JsonEncode(context.Event.EventCode, false)
                    , Util.JavaScript.JsonEncode(context.Event.EventDescription, false));

                foreach (var item in context.OccurrenceDetails)
                {
                    // Every value, numbers included, is written as a quoted JSON string, so the
                    // same example gives { "Event_Code" : "A", "Event_Description" : "B c" , "Id"
                    // : "7"}.
                    sw.Write(", \"{0}\" : \"{1}\"", Util.JavaScript.JsonEncode(item.Key, false), Util.JavaScript.JsonEncode(item.Value.ToString(), false));
                }

                sw.Write("}");
            }
            else if (BodyContentType == ContentType.Xml)
            {
                // The XML body is a declaration followed by one self-closing Event element, and
                // each detail becomes an attribute named by its key; the example gives <Event
                // Event_Code="A" Event_Description="B c"  Id="7" />, with HtmlEncode escaping
                // quotes and angle brackets in names and values.
                sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                sw.Write(@"<Event Event_Code=""{0}"" Event_Description=""{1}"" "
                    , HttpUtility.HtmlEncode(context.Event.EventCode)
                    , HttpUtility.HtmlEncode(context.Event.EventDescription));

                foreach (var item in context.OccurrenceDetails)
                {
                    sw.Write(@" {0}=""{1}""", HttpUtility.HtmlEncode(item.Key), HttpUtility.HtmlEncode(item.Value.ToString()));
                }

                sw.Write(@" />");
            }
            else
                throw new InvalidOperationException("Unexpected body content type");

            // The text is encoded as UTF-8, the same encoding named in the XML declaration.
            return Encoding.UTF8.GetBytes(sw.ToString());
        }

        /// <summary>
        /// Maps the enum to the MIME type sent as Content-Type; an undefined value throws, as
        /// GetBody also does.
        /// </summary>
        private static string GetContentType(ContentType contentType)
        {
            switch (contentType)
            {
                case ContentType.Json:
                    return "application/json";

                case ContentType.FormUrlEncoded:
                    return "application/x-www-form-urlencoded";

                case ContentType.Xml:
                    return "text/xml";

                default:
                    throw new InvalidOperationException("Unexpected body content type");
            }
        }

        /// <summary>
        /// Readable format name used only by ToString; it throws for undefined values, as
        /// GetContentType does.
        /// </summary>
        private static string GetContentTypeDescription(ContentType contentType)
        {
            switch (contentType)
            {
                case ContentType.Json:
                    return "JSON";

                case ContentType.FormUrlEncoded:
                    return "Form URL Encoded";

                case ContentType.Xml:
                    return "XML";

                default:
                    throw new InvalidOperationException("Unexpected body content type");
            }
        }

        /// <summary>
        /// Returns a description of the trigger.
        /// </summary>
        /// <returns>The description of the trigger.</returns>
        public override string ToString()
        {
            var toString = new StringBuilder();
            toString.AppendFormat("Publishes event details to {0} using an HTTP {1} as {2} data", this.Url, this.HttpMethod, GetContentTypeDescription(this.BodyContentType));
            if (this.EventCodes != null && this.EventCodes.Length > 0)
            {
                toString.Append(" when any of the following events occur: ");
                // Iterates Events rather than EventCodes so each event is shown by its
                // description.
                foreach (var eventType in this.Events)
                {
                    toString.Append(eventType.EventDescription);
                    toString.Append(", ");
                }
                // Cuts the trailing ", " left after the last item, so "occur: X, Y, " becomes
                // "occur: X, Y"; this runs only when at least one event was appended.
                toString.Length = toString.Length - 2;
            }
            return toString.ToString();
        }

        /// <summary>
        /// Member names serve as the editor's dropdown values and are parsed back with Enum.Parse,
        /// so renaming a member breaks that round trip.
        /// </summary>
        public enum ContentType
        {
            Json,
            FormUrlEncoded,
            Xml,
        }
    }

    /// <summary>
    /// Provides a custom editor for the PublishEventDetailsTrigger extension.
    /// </summary>
    public sealed class PublishEventDetailsTriggerEditor : NotifierEditorBase
    {
        private ValidatingTextBox txtUrl;
        private CheckBoxList lstEvents;
        private DropDownList ddlHttpMethod;
        private DropDownList ddlBodyContentType;

        /// <summary>
        /// Initializes a new instance of the <see cref="PublishEventDetailsTriggerEditor"/> class.
        /// </summary>
        public PublishEventDetailsTriggerEditor()
        {
            // Registers the URL check so it runs before a save.
            this.ValidateBeforeSave += PublishEventDetailsTriggerEditor_ValidateBeforeSave;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Required makes the textbox demand a value; whether the text is an absolute URI is
            // checked separately at save time.
            this.txtUrl = new ValidatingTextBox { Width = 300, Required = true };

            this.lstEvents = new CheckBoxList();
            // One checkbox per known event type, valued by event code, which is what
            // CreateFromForm stores and BindToForm matches against.
            foreach (var eventData in EventTypes.ToArray())
            {
                this.lstEvents.Items.Add(new ListItem(eventData.EventDescription, eventData.EventCode));
            }

            // Only POST and PUT are offered; the chosen text is stored as HttpMethod and passed
            // unchanged to UploadData.
            this.ddlHttpMethod = new DropDownList();
            this.ddlHttpMethod.Items.Add("POST");
            this.ddlHttpMethod.Items.Add("PUT");

            this.ddlBodyContentType = new DropDownList();
            // Item values are enum member names so CreateFromForm can parse them and BindToForm
            // can select by ToString.
            this.ddlBodyContentType.Items.Add(new ListItem("JSON", PublishEventDetailsTrigger.ContentType.Json.ToString()));
            this.ddlBodyContentType.Items.Add(new ListItem("Form (URL Encoded)", PublishEventDetailsTrigger.ContentType.FormUrlEncoded.ToString()));
            this.ddlBodyContentType.Items.Add(new ListItem("XML", PublishEventDetailsTrigger.ContentType.Xml.ToString()));

            this.Controls.Add(
                new FormFieldGroup(
                    "URL",
                    "Provide the URL where the event details will be published.",
                    false,
                    new StandardFormField(
                        "URL:",
                        this.txtUrl
                        )
                ),
                new FormFieldGroup(
                "Request Format",
                "Provide the manner in which the details will be published.",
                false,
                new StandardFormField(
                    "HTTP Method:",
                    this.ddlHttpMethod
                    ),
                new StandardFormField(
                    "Body Content Type:",
                    this.ddlBodyContentType
                    )
            ),
                new FormFieldGroup(
                    "Events",
                    "Specify the events which will cause this trigger to execute.",
                    false,
                    new StandardFormField(
                        string.Empty,
                        this.lstEvents
                        )
                )
            );
        }
        /// <summary>
        /// Sets default values for the controls on the editor.
        /// </summary>
        /// <param name="extension">The extension whose values to bind.</param>
        /// <remarks>
        /// All of the UI Control objects on the control will be initialized when this method is invoked.
        /// </remarks>
        public override void BindToForm(NotifierBase extension)
        {
            var trigger = (PublishEventDetailsTrigger)extension;
            this.txtUrl.Text = trigger.Url;
            this.ddlHttpMethod.SelectedValue = trigger.HttpMethod;
            this.ddlBodyContentType.SelectedValue = trigger.BodyContentType.ToString();

            // Null EventCodes is treated as empty; each stored code is compared with every list
            // item, so a code with no matching checkbox is skipped and a duplicate just reselects
            // the same item.
            foreach (var eventCode in trigger.EventCodes ?? new string[0])
            {
                foreach (ListItem item in this.lstEvents.Items)
                {
                    if (item.Value == eventCode)
                    {
                        item.Selected = true;
                    }
                }
            }
        }
        /// <summary>
        /// Creates a new trigger instance from the data in the editor.
        /// </summary>
        /// <returns>
        /// The created extension.
        /// </returns>
        public override NotifierBase CreateFromForm()
        {
            // Gathers checked event codes in list order; with none checked the array is empty,
            // which makes Events return no event types.
            var selectedItems = new List<string>();
            foreach (ListItem item in this.lstEvents.Items)
            {
                if (item.Selected)
                {
                    selectedItems.Add(item.Value);
                }
            }

            return new PublishEventDetailsTrigger
            {
                Url = this.txtUrl.Text,
                HttpMethod = this.ddlHttpMethod.SelectedValue,
                BodyContentType = (PublishEventDetailsTrigger.ContentType)Enum.Parse(typeof(PublishEventDetailsTrigger.ContentType), this.ddlBodyContentType.SelectedValue),
                EventCodes = selectedItems.ToArray()
            };
        }

        private void PublishEventDetailsTriggerEditor_ValidateBeforeSave(object sender, ValidationEventArgs<NotifierBase> e)
        {
            Uri uri;
            // Only text that parses as an absolute URI passes; a relative path such as
            // "hooks/build" or an empty string sets a warning-level message, while a valid URL
            // leaves the arguments unchanged.
            if (!System.Uri.TryCreate(txtUrl.Text, UriKind.Absolute, out uri))
            {
                e.Message = "The URL must be a valid URI.";
                e.ValidLevel = ValidationLevel.Warning;
            }
        }

    }
}
