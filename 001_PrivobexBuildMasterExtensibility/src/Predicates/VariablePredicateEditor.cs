/*
 * Edits a VariablePredicate through a web form with a variable-name box, a match-mode drop-down,
 * and separate value and regular-expression boxes. CreateChildControls builds the controls and a
 * client script that shows only the box the selected mode uses. BindToForm and CreateFromForm move
 * the predicate's properties in and out of the controls, and both call EnsureChildControls first.
 * A validation handler, hooked up in the constructor, runs before save and checks that the chosen
 * mode has the input it needs.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using System.Web.UI.WebControls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// An editor control for VariablePredicate types.
    /// </summary>
    internal sealed class VariablePredicateEditor : PredicateEditorBase
    {
        /// <summary>
        /// The value and regex boxes both map to the single VariableValue property; which one is
        /// used depends on the selected match mode.
        /// </summary>
        private DropDownList ddlMatchMode;
        private ValidatingTextBox txtVariableName;
        private ValidatingTextBox txtVariableValue;
        private ValidatingTextBox txtVariableRegex;

		/// <summary>
		/// Initializes a new instance of the <see cref="VariablePredicateEditor"/> class.
		/// </summary>
        public VariablePredicateEditor()
        {
            // Hooks the validator here so it is attached for the editor's whole lifetime, before
            // any save can happen.
            this.ValidateBeforeSave += this.VariablePredicateEditor_ValidateBeforeSave;
        }

        protected override void CreateChildControls()
        {
            // Autocomplete suggestions are the declared variable names, de-duplicated
            // case-insensitively and sorted, so "Foo" and "FOO" appear only once.
            var autocomple = Data.DB.Variables_GetVariableDeclarations(null).Select(v => v.Variable_Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v);

            this.txtVariableName = new ValidatingTextBox
            {
                Width = 300,
                Required = true,
                AutoCompleteValues = autocomple
            };
            // Each item's value is the enum member's name. CreateFromForm and the validator parse
            // it back with Enum.Parse, and the client script compares against the same literal
            // names, so renaming an enum member changes all three.
            this.ddlMatchMode = new DropDownList
            {
                ID = "ddlMatchMode",
                Items =
                {
                    new ListItem("equals value", VariablePredicateMatchMode.Equal.ToString()),
                    new ListItem("does not equal value", VariablePredicateMatchMode.NotEqual.ToString()),
                    new ListItem("has any value", VariablePredicateMatchMode.HasValue.ToString()),
                    new ListItem("has no value", VariablePredicateMatchMode.IsEmpty.ToString()),
                    new ListItem("matches regular expression", VariablePredicateMatchMode.Regex.ToString())
                }
            };
            this.txtVariableValue = new ValidatingTextBox { Width = 300 };
            this.txtVariableRegex = new ValidatingTextBox { Width = 300 };
            var ctlValue = new SlimFormField("Value:", this.txtVariableValue) { ID = "ctlValue" };
            var ctlRegex = new SlimFormField("Regular expression:", this.txtVariableRegex) { ID = "ctlRegex" };

            // The script's braces are doubled because the text goes through format substitution.
            // On every change it shows the value field for Equal and NotEqual, hides both fields
            // for HasValue and IsEmpty, and shows only the regex field for Regex. It then fires
            // change once so the initial visibility matches the bound mode.
            this.Controls.Add(
                new SlimFormField("Variable:", this.txtVariableName),
                new SlimFormField("Matching mode:", this.ddlMatchMode),
                ctlValue,
                ctlRegex,
                new RenderJQueryDocReadyDelegator(w => w.Write(
                    @"$('#{0}').change(function() {{ switch($(this).val()) {{ case 'Equal': case 'NotEqual': $('#{1}').show(); $('#{2}').hide(); break; case 'HasValue': case 'IsEmpty': $('#{1}').hide(); $('#{2}').hide(); break; case 'Regex': $('#{1}').hide(); $('#{2}').show(); break;}} }});$('#{0}').change();",
                    this.ddlMatchMode.ClientID,
                    ctlValue.ClientID,
                    ctlRegex.ClientID)
                )
            );
        }
        /// <summary>
        /// Binds this editor to the specified extension.
        /// </summary>
        /// <param name="extension">The extension to bind to the editor.</param>
        /// <exception cref="System.InvalidOperationException">This editor does not support the specified match mode.</exception>
        public override void BindToForm(PredicateBase extension)
        {
            // The controls exist only after CreateChildControls, so this call must come before
            // they are touched.
            this.EnsureChildControls();
            var pred = (VariablePredicate)extension;
            this.txtVariableName.Text = pred.VariableName;
            this.ddlMatchMode.SelectedValue = pred.MatchMode.ToString();
            // In Regex mode the stored value goes into the regex box. In every other mode it goes
            // into the value box, which stays hidden for HasValue and IsEmpty.
            if (pred.MatchMode == VariablePredicateMatchMode.Regex)
                this.txtVariableRegex.Text = pred.VariableValue;
            else
                this.txtVariableValue.Text = pred.VariableValue;
        }
        /// <summary>
        /// Return a new extension of the underlying type using values from the form.
        /// </summary>
        /// <returns>A new extension of the underlying type.</returns>
        /// <exception cref="System.InvalidOperationException">This editor does not support the specified match mode.</exception>
        public override PredicateBase CreateFromForm()
        {
            this.EnsureChildControls();
            // Throws if the selected value is not an enum member name.
            var vpmm = (VariablePredicateMatchMode)Enum.Parse(typeof(VariablePredicateMatchMode), this.ddlMatchMode.SelectedValue);
            // VariableValue is taken from the box that matches the mode. HasValue and IsEmpty
            // store null, so any text left in the hidden boxes is dropped.
            return new VariablePredicate
            {
                MatchMode = vpmm,
                VariableName = this.txtVariableName.Text,
                VariableValue = AH.Switch<VariablePredicateMatchMode, string>(vpmm)
                    .Case(VariablePredicateMatchMode.Equal, this.txtVariableValue.Text)
                    .Case(VariablePredicateMatchMode.NotEqual, this.txtVariableValue.Text)
                    .Case(VariablePredicateMatchMode.HasValue, (string)null)
                    .Case(VariablePredicateMatchMode.IsEmpty, (string)null)
                    .Case(VariablePredicateMatchMode.Regex, this.txtVariableRegex.Text)
                    .End()
            };
        }

        /// <summary>
        /// Validates the Match Mode.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ValidationEventArgs{PredicateBase}"/> instance containing the event data.</param>
        private void VariablePredicateEditor_ValidateBeforeSave(object sender, ValidationEventArgs<PredicateBase> e)
        {
            // Leaves e unchanged when the input is acceptable and sets an error level and message
            // otherwise.
            var vpmm = (VariablePredicateMatchMode)Enum.Parse(typeof(VariablePredicateMatchMode), this.ddlMatchMode.SelectedValue);
            switch (vpmm)
            {
                case VariablePredicateMatchMode.Equal:
                case VariablePredicateMatchMode.NotEqual:
                    // Uses IsNullOrEmpty, so a value made only of spaces passes this check.
                    if (string.IsNullOrEmpty(this.txtVariableValue.Text))
                    {
                        e.ValidLevel = ValidationLevel.Error;
                        e.Message = "Variable value is required for the specified matching mode.";
                    }
                    break;
                case VariablePredicateMatchMode.HasValue:
                case VariablePredicateMatchMode.IsEmpty:
                    //always valid
                    break;
                case VariablePredicateMatchMode.Regex:
                    if (string.IsNullOrEmpty(this.txtVariableRegex.Text))
                    {
                        e.ValidLevel = ValidationLevel.Error;
                        e.Message = "Regular expression is required for the specified matching mode.";
                    }
                    else
                    {
                        // Constructing the Regex is only a compile check: a pattern such as "a("
                        // throws, and its message is shown to the user.
                        try
                        {
                            var regex = new Regex(this.txtVariableRegex.Text);
                        }
                        catch (Exception ex)
                        {
                            e.ValidLevel = ValidationLevel.Error;
                            e.Message = "Regular expression is invalid: " + ex.Message;
                        }
                    }
                    break;
            }
        }
    }
}
