/*
 * Web form for editing a CommandLineTrigger: executable path and arguments, an optional exit-code
 * rule, a standard-error check, a timeout in seconds and the events that fire it.
 * CreateChildControls builds the controls. BindToForm fills them from a saved trigger, and
 * CreateFromForm builds a new trigger from them; both call EnsureChildControls first. The checkbox
 * beside the exit-code list chooses between the selected rule and Ignore, and toggles the list's
 * Enabled state on postback. Before saving, the timeout must parse as a positive integer, while a
 * missing executable only raises a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Extensibility.PromotionRequirements;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Controls;
using System.Web.UI.WebControls;

namespace Privobex.BuildMaster.Extensibility.Notifiers.Triggers.General
{
    public sealed class CommandLineTriggerEditor : NotifierEditorBase
    {
        private SourceControlFileFolderPicker txtExePath;
        private TextBox txtArguments;
        private DropDownList ddlExitCode;
        /// <summary>
        /// When unchecked, the trigger stores Ignore; the drop-down has no Ignore item of its own.
        /// </summary>
        private CheckBox chkUseExitCode;
        private CheckBox chkFailOnStandardError;
        /// <summary>
        /// CreateFromForm parses this text with int.Parse, and the save check rejects text that
        /// would fail there.
        /// </summary>
        private ValidatingTextBox txtTimeout;
        private CheckBoxList lstEvents;

        public CommandLineTriggerEditor()
        {
            ValidateBeforeSave += CommandLineTriggerEditor_ValidateBeforeSave;
        }

        public override void BindToForm(NotifierBase extension)
        {
            EnsureChildControls();

            var trigger = (CommandLineTrigger)extension;
            this.txtExePath.Text = trigger.ExePath ?? string.Empty;
            this.txtArguments.Text = trigger.Arguments ?? string.Empty;
            this.chkFailOnStandardError.Checked = trigger.FailOnStandardError;
            // Ignore is represented by the unchecked box, not by a list entry.
            this.chkUseExitCode.Checked = trigger.SuccessExitCode != CommandLineSuccessExitCode.Ignore;
            this.ddlExitCode.Enabled = this.chkUseExitCode.Checked;
            this.txtTimeout.Text = trigger.Timeout.ToString();

            // Item values are enum names, so ToString selects the matching item. For Ignore, the
            // first item (Zero) is shown but disabled.
            if (trigger.SuccessExitCode != CommandLineSuccessExitCode.Ignore)
                this.ddlExitCode.SelectedValue = trigger.SuccessExitCode.ToString();
            else
                this.ddlExitCode.SelectedIndex = 0;

            // Stored codes with no matching list item are not shown. Because CreateFromForm
            // collects only selected items, they are dropped on the next save.
            foreach (string eventCode in trigger.EventCodes ?? new string[0])
            {
                foreach (ListItem li in this.lstEvents.Items)
                {
                    if (li.Value == eventCode)
                        li.Selected = true;
                }
            }
        }
        public override NotifierBase CreateFromForm()
        {
            EnsureChildControls();

            var trigger = new CommandLineTrigger();
            trigger.ExePath = this.txtExePath.Text;
            trigger.Arguments = this.txtArguments.Text;

            // Enum.Parse reads back the enum name stored as the item value.
            if (this.chkUseExitCode.Checked)
                trigger.SuccessExitCode = (CommandLineSuccessExitCode)Enum.Parse(typeof(CommandLineSuccessExitCode), this.ddlExitCode.SelectedValue);
            else
                trigger.SuccessExitCode = CommandLineSuccessExitCode.Ignore;

            trigger.FailOnStandardError = this.chkFailOnStandardError.Checked;
            // Throws on non-numeric text, the case the save handler reports as an error.
            trigger.Timeout = int.Parse(this.txtTimeout.Text);

            var events = new List<string>();
            foreach (ListItem li in this.lstEvents.Items)
            {
                if (li.Selected)
                    events.Add(li.Value);
            }

            trigger.EventCodes = events.ToArray();
            return trigger;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // A new trigger defaults to 30 seconds, and BindToForm overwrites this for a saved
            // one.
            this.txtTimeout = new ValidatingTextBox { Text = "30", Width = 300, Required = true };
            this.txtExePath = new SourceControlFileFolderPicker { ServerId = 1, Width = 270, Required = true };
            this.txtArguments = new TextBox { Width = 300 };
            // AutoPostBack sends each toggle to the server so the handler below can enable or
            // disable the list.
            this.chkUseExitCode = new CheckBox { Text = "Exit code is ", AutoPostBack = true };
            // Disabled until the box is checked; BindToForm sets it from the saved rule.
            this.ddlExitCode = new DropDownList { Enabled = false };
            this.ddlExitCode.Items.Add(new ListItem("0", CommandLineSuccessExitCode.Zero.ToString()));
            this.ddlExitCode.Items.Add(new ListItem("Positive", CommandLineSuccessExitCode.Positive.ToString()));
            this.ddlExitCode.Items.Add(new ListItem("Nonnegative", CommandLineSuccessExitCode.NonNegative.ToString()));
            this.ddlExitCode.Items.Add(new ListItem("Nonzero", CommandLineSuccessExitCode.NonZero.ToString()));
            this.ddlExitCode.Items.Add(new ListItem("Negative", CommandLineSuccessExitCode.Negative.ToString()));
            // Keeps the list usable only while the exit code is being checked.
            this.chkUseExitCode.CheckedChanged += (_s, _e) => this.ddlExitCode.Enabled = this.chkUseExitCode.Checked;
            this.chkFailOnStandardError = new CheckBox { Text = "Check standard error" };
            this.lstEvents = new CheckBoxList();

            // Every event type is offered, and each item's value is the event code that ends up in
            // EventCodes.
            foreach (var e in Privobex.BuildMaster.Events.EventTypes.ToArray())
            {
                this.lstEvents.Items.Add(new ListItem(e.EventDescription, e.EventCode));
            }

            this.Controls.Add(
                new FormFieldGroup(
                    "Executable",
                    "Specify the location of the executable to run along with any command-line arguments.",
                    false,
                    new StandardFormField("Executable File:", this.txtExePath),
                    new StandardFormField("Arguments:", this.txtArguments)
                ),
                new FormFieldGroup(
                    "Success Indicators",
                    "Specify whether to test the exit code of the executable or whether anything is written to standard error.",
                    false,
                    new StandardFormField(string.Empty, this.chkUseExitCode, this.ddlExitCode),
                    new StandardFormField(string.Empty,this.chkFailOnStandardError)
                ),
                new FormFieldGroup(
                    "Timeout",
                    "Provide the number of seconds to wait for the executable to terminate.", 
                    false,
                    new StandardFormField(
                        "Timeout (seconds):",
                        this.txtTimeout
                    )
                ),
                new FormFieldGroup(
                    "Events",
                    "Specify the events which will cause this trigger to execute.",
                    false,
                    new StandardFormField(string.Empty, this.lstEvents)
                )
            );
        }

        private void CommandLineTriggerEditor_ValidateBeforeSave(object sender, ValidationEventArgs<NotifierBase> e)
        {
            int timeout;
            // Rejects non-numbers, zero and negative values as an Error, and returns so the file
            // check is skipped.
            if (!int.TryParse(this.txtTimeout.Text, out timeout) || timeout < 1)
            {
                e.Message = "Timeout must be a positive number.";
                e.ValidLevel = ValidationLevel.Error;
                return;
            }

            // Only a Warning: this is the same File.Exists test RunProgram applies before
            // starting, where a missing file makes it return false.
            if (!System.IO.File.Exists(this.txtExePath.Text))
            {
                e.Message = "The specified executable either does not exist or BuildMaster does not have permission to access it. This may result in the promotion requirement failing.";
                e.ValidLevel = ValidationLevel.Warning;
            }
        }
    }
}
