/*
 * Edits the shell-script action in a web form. CreateChildControls builds a "Use script file"
 * check box, a source-control file picker and a multi-line script box, with each input wrapped in
 * a div. It also adds a client script that shows only the div matching the check box. BindToForm
 * and CreateFromForm move the single Script value to or from whichever input the flag selects.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.General
{
    internal sealed class ExecuteShellScriptActionEditor : ActionEditorBase
    {
        private CheckBox chkUseScriptFile;
        private Web.Controls.SourceControlFileFolderPicker txtScriptFile;
        private TextBox txtScript;
        private TextBox txtArguments;
        private Privobex.Web.Controls.SimpleHtml.Div sffScriptFile;
        private Privobex.Web.Controls.SimpleHtml.Div sffScript;

        public override bool DisplaySourceDirectory
        {
            get { return true; }
        }

        public override void BindToForm(ActionBase extension)
        {
            // The controls may not exist yet when the form is bound, so they are created first.
            this.EnsureChildControls();

            var a = (ExecuteShellScriptAction)extension;
            this.chkUseScriptFile.Checked = a.IsScriptFile;
            this.txtArguments.Text = a.Arguments;

            // Script fills only one of the two inputs; the other keeps its empty default.
            if (a.IsScriptFile)
                this.txtScriptFile.Text = a.Script ?? string.Empty;
            else
                this.txtScript.Text = a.Script ?? string.Empty;
        }
        public override ActionBase CreateFromForm()
        {
            this.EnsureChildControls();

            var a = new ExecuteShellScriptAction
            {
                IsScriptFile = this.chkUseScriptFile.Checked,
                Arguments = this.txtArguments.Text
            };

            // Only the input selected by the check box counts, so text left in the hidden input is
            // discarded.
            if (this.chkUseScriptFile.Checked)
                a.Script = this.txtScriptFile.Text;
            else
                a.Script = this.txtScript.Text;

            return a;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // IDs are set on the check box and the two divs because their ClientID values are
            // written into the client script below.
            this.chkUseScriptFile = new CheckBox { ID = "chkUseScriptFile", Text = "Use script file" };
            this.txtScriptFile = new Web.Controls.SourceControlFileFolderPicker();
            // Wrap is off so long script lines are not visually broken in the multi-line box.
            this.txtScript = new TextBox { Rows = 5, TextMode = TextBoxMode.MultiLine, Wrap = false };
            this.txtArguments = new TextBox();

            this.sffScriptFile = new Privobex.Web.Controls.SimpleHtml.Div(this.txtScriptFile) { ID = "sffScriptFile" };
            this.sffScript = new Privobex.Web.Controls.SimpleHtml.Div(this.txtScript) { ID = "sffScript" };
            

            // On every change the client script hides both divs, then shows the file picker if the
            // box is checked and the script box if not. The trailing .change() runs this once when
            // the page loads. Doubled braces are string.Format escapes for literal braces.
            this.Controls.Add(
                new SlimFormField("Script source:", this.chkUseScriptFile),
                new RenderJQueryDocReadyDelegator(
                    w => w.Write(
                        "$('#{0}').change(function(){{$('#{1}').hide();$('#{2}').hide();if ($(this).is(':checked')){{ $('#{1}').show(); }} else {{ $('#{2}').show(); }}}}).change();",
                        this.chkUseScriptFile.ClientID,
                        this.sffScriptFile.ClientID,
                        this.sffScript.ClientID
                    )
                ),
                new SlimFormField("Script:", this.sffScript, this.sffScriptFile)
                {
                    HelpText = "Provide the script to execute. Scripts should specify the shell used to run the script as the first line, for example \"#!/bin/sh\"."
                },
                new SlimFormField("Arguments:", this.txtArguments)
            );
        }
    }
}
