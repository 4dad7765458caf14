/*
 * Compares the current release with a configured release number, and provides an editor with an
 * operator drop-down and a required text box. Equality modes compare the two release number
 * strings without case and need no lookup. Ordering modes look up the configured release within
 * the current application and compare its sequence with the context's numeric release number. The
 * editor round-trips the mode by its enum name, and ToString renders the same operator symbols the
 * drop-down shows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Compares the current release number with a specified release number.
    /// </summary>
    [Serializable]
    [DisplayName("Release Number")]
    [Description("Compares the release number of the current application with a specified release number.")]
    [CustomEditor(typeof(ReleaseNumberPredicateEditor))]
    public sealed class ReleaseNumberPredicate : PredicateBase
    {
        [Persistent]
        public ReleaseNumberPredicateMode ComparisonMode { get; set; }
        [Persistent]
        public string ReleaseNumber { get; set; }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is actually better to minimize function calls here.")]
        public override bool Evaluate(IActionExecutionContext context)
        {
            // Equal and NotEqual return here, before the database lookup. Example: "1.0.0" against
            // "1.0.0" is Equal under case-insensitive ordinal comparison.
            if (this.ComparisonMode == ReleaseNumberPredicateMode.Equal)
                return string.Equals(this.ReleaseNumber, context.ReleaseNumber, StringComparison.OrdinalIgnoreCase);
            if (this.ComparisonMode == ReleaseNumberPredicateMode.NotEqual)
                return !string.Equals(this.ReleaseNumber, context.ReleaseNumber, StringComparison.OrdinalIgnoreCase);

            // Ordering modes compare the context's numeric release number with the sequence of the
            // configured release.
            var release = DB.Releases_GetReleaseSlim(context.ApplicationId, this.ReleaseNumber);
            // If the configured release is not found in this application, the sequence becomes -1.
            // LessThan and LessThanOrEqual are then false for any numeric release number above -1,
            // and GreaterThan is true for it.
            long testRelease = release?.Release_Sequence ?? -1;

            switch (this.ComparisonMode)
            {
                case ReleaseNumberPredicateMode.Equal:
                    return string.Equals(this.ReleaseNumber, context.ReleaseNumber, StringComparison.OrdinalIgnoreCase);
                case ReleaseNumberPredicateMode.NotEqual:
                    return !string.Equals(this.ReleaseNumber, context.ReleaseNumber, StringComparison.OrdinalIgnoreCase);
                case ReleaseNumberPredicateMode.LessThan:
                    // Example: a context numeric release of 5 against a configured sequence of 7
                    // makes LessThan true and GreaterThanOrEqual false.
                    return context.NumericReleaseNumber < testRelease;
                case ReleaseNumberPredicateMode.GreaterThan:
                    return context.NumericReleaseNumber > testRelease;
                case ReleaseNumberPredicateMode.LessThanOrEqual:
                    return context.NumericReleaseNumber <= testRelease;
                case ReleaseNumberPredicateMode.GreaterThanOrEqual:
                    return context.NumericReleaseNumber >= testRelease;
                // A mode outside the six named values throws ArgumentException.
                default:
                    throw new ArgumentException();
            }
        }
        public override string ToString()
        {
            // Example: GreaterThanOrEqual with "2.1" renders as "Release number ≥ 2.1".
            return string.Format("Release number {0} {1}",
                AH.Switch<ReleaseNumberPredicateMode, string>(this.ComparisonMode)
                  .Case(ReleaseNumberPredicateMode.Equal, "=")
                  .Case(ReleaseNumberPredicateMode.NotEqual, "≠")
                  .Case(ReleaseNumberPredicateMode.LessThan, "<")
                  .Case(ReleaseNumberPredicateMode.GreaterThan, ">")
                  .Case(ReleaseNumberPredicateMode.LessThanOrEqual, "≤")
                  .Case(ReleaseNumberPredicateMode.GreaterThanOrEqual, "≥")
                  .End(),
                this.ReleaseNumber);
        }
    }

    internal sealed class ReleaseNumberPredicateEditor : PredicateEditorBase
    {
        private DropDownList ddlComparison;
        private ValidatingTextBox txtRelease;

        public override void BindToForm(PredicateBase extension)
        {
            var predicate = (ReleaseNumberPredicate)extension;
            // The drop-down values are enum names, so the mode is set with ToString here and read
            // back with Enum.Parse in CreateFromForm.
            this.ddlComparison.SelectedValue = predicate.ComparisonMode.ToString();
            this.txtRelease.Text = predicate.ReleaseNumber;
        }
        public override PredicateBase CreateFromForm()
        {
            return new ReleaseNumberPredicate
            {
                ComparisonMode = (ReleaseNumberPredicateMode)Enum.Parse(typeof(ReleaseNumberPredicateMode), this.ddlComparison.SelectedValue),
                ReleaseNumber = this.txtRelease.Text
            };
        }
        protected override void CreateChildControls()
        {
            // SelectedIndex 0 makes Equal the default operator.
            this.ddlComparison = new DropDownList
            {
                Items =
                {
                    new ListItem("=", ReleaseNumberPredicateMode.Equal.ToString()),
                    new ListItem("≠", ReleaseNumberPredicateMode.NotEqual.ToString()),
                    new ListItem("<", ReleaseNumberPredicateMode.LessThan.ToString()),
                    new ListItem(">", ReleaseNumberPredicateMode.GreaterThan.ToString()),
                    new ListItem("≤", ReleaseNumberPredicateMode.LessThanOrEqual.ToString()),
                    new ListItem("≥", ReleaseNumberPredicateMode.GreaterThanOrEqual.ToString())
                },
                SelectedIndex = 0
            };

            // The release box is required and takes at most 50 characters, with a default text
            // hint.
            this.txtRelease = new ValidatingTextBox
            {
                Required = true,
                MaxLength = 50,
                DefaultText = "example: 1.0.0",
                Width = System.Web.UI.WebControls.Unit.Pixel(200)
            };

            this.Controls.Add(new Control[]
            {
                new P("Evaluate to true when:"),
                new Div("Release number ", this.ddlComparison, this.txtRelease)
            });
        }
    }
}
