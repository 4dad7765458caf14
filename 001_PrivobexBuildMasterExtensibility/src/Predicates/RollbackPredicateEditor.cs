using Privobex.BuildMaster.Web.Controls.Extensions;
using System.Web.UI.WebControls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Editor control for the RollbackPredicate type.
    /// </summary>
    public sealed class RollbackPredicateEditor : PredicateEditorBase
    {
        /// <summary>
        /// The item values are the strings from bool.ToString(), so bool.Parse in CreateFromForm
        /// can read them back.
        /// </summary>
        private RadioButtonList radioButtons;

		/// <summary>
		/// Initializes a new instance of the <see cref="RollbackPredicateEditor"/> class.
		/// </summary>
        public RollbackPredicateEditor()
        {
        }

        /// <summary>
        /// Binds this editor to the specified extension.
        /// </summary>
        /// <param name="extension">The extension to bind to the editor.</param>
        public override void BindToForm(PredicateBase extension)
        {
            // The list is built on demand, so it must exist before SelectedValue is set.
            this.EnsureChildControls();
            var pred = (RollbackPredicate)extension;
            // The value must equal one of the item values set in CreateChildControls, otherwise
            // selection fails.
            this.radioButtons.SelectedValue = pred.TrueOnRollback.ToString();
        }

        /// <summary>
        /// Return a new extension of the underlying type using values from the form.
        /// </summary>
        /// <returns>A new extension of the underlying type.</returns>
        public override PredicateBase CreateFromForm()
        {
            // Ensures the list exists when the form is read without a prior bind.
            this.EnsureChildControls();
            return new RollbackPredicate()
            {
                TrueOnRollback = bool.Parse(this.radioButtons.SelectedValue)
            };
        }

        /// <summary>
        /// Creates the editor's child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this.radioButtons = new RadioButtonList();
            // Item values and the default below use bool.ToString() so that they round-trip
            // through bool.Parse.
            this.radioButtons.Items.Add(new ListItem("Execution is a rollback", true.ToString()));
            this.radioButtons.Items.Add(new ListItem("Execution is not a rollback", false.ToString()));
            // A new predicate defaults to "is a rollback".
            this.radioButtons.SelectedValue = true.ToString();
            this.Controls.Add(this.radioButtons);
        }
    }
}
