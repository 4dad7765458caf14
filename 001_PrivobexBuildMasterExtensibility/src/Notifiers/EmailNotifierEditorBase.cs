/*
 * Base edit form for email notifiers. It adds a required multi-line box for recipients and shows a
 * saved comma-separated list one address per line. On save it splits the text at newlines, commas
 * and semicolons, trims the parts, and joins them with commas. The result is stored on a fresh
 * notifier from CreateNotifierInstance, and BindToForm and CreateFromForm each ensure the controls
 * exist first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public abstract class EmailNotifierEditorBase : NotifierEditorBase
    {
        /// <summary>
        /// \r?\n covers both line-ending styles, so "a@x; b@y\r\nc@z" splits into "a@x", " b@y" and
        /// "c@z".
        /// </summary>
        private static readonly Regex splitEmailAddressRegex = new Regex(@"\r?\n|,|;", RegexOptions.Compiled);

        private ValidatingTextBox txtEmailAddresses;

        /// <summary>
        /// Each concrete editor supplies the notifier type it saves.
        /// </summary>
        protected abstract NotifierBase CreateNotifierInstance();

        protected override void CreateChildControls()
        {
            // Base controls are created first, so the address field group is added after them.
            base.CreateChildControls();

            this.txtEmailAddresses = new ValidatingTextBox
            {
                Width = Unit.Pixel(300),
                TextMode = TextBoxMode.MultiLine,
                Rows = 8,
                Required = true
            };

            this.Controls.Add(
                new FormFieldGroup(
                    "Email Addresses",
                    "A newline or comma-separated list of the recipients of the e-mail message.",
                    false,
                    new StandardFormField("", this.txtEmailAddresses)
                )
            );
        }
        public override void BindToForm(NotifierBase extension)
        {
            // Ensures the text box exists before its Text is set, since binding can happen before
            // the page creates child controls.
            this.EnsureChildControls();

            var notifier = extension as EmailNotifierBase;
            if (notifier == null)
                throw new InvalidOperationException("Expected EmailNotifierBase instance.");

            // Commas become line breaks, so a saved "a@x,b@y" shows as two lines and saves back
            // unchanged.
            this.txtEmailAddresses.Text = notifier.EmailAddresses.Replace(",", Environment.NewLine);
        }
        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            var notifier = this.CreateNotifierInstance() as EmailNotifierBase;
            if (notifier == null)
                throw new InvalidOperationException("Expected EmailNotifierBase instance.");

            // For example "a@x;\r\n b@y,," is stored as "a@x,b@y".
            notifier.EmailAddresses = JoinEmailAddresses(this.txtEmailAddresses.Text);

            return notifier;
        }

        /// <summary>
        /// Takes the string of email addresses and splits it off at every comma, semicolon or new-line character, trimming the results
        /// </summary>
        /// <param name="text">Email address string</param>
        /// <returns>Comma-separated list of the trimmed, non-empty email addresses</returns>
        private static string JoinEmailAddresses(string text)
        {
            // Doubled separators and blank lines produce empty or whitespace pieces, which the
            // trim and the empty check drop.
            string[] arr = splitEmailAddressRegex.Split(text)
                .Select(addr => addr.Trim())
                .Where(addr => !string.IsNullOrEmpty(addr))
                .ToArray();

            return string.Join(",", arr);
        }
    }
}
