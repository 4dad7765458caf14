/*
 * Tests whether the current release's status name matches a configured status, which is Deployed
 * by default, with an editor offering Active, Canceled and Deployed as radio buttons. Evaluate
 * loads the release for the context's application and release number and compares names with
 * ordinal, case-sensitive equality. This editor calls EnsureChildControls before using the radio
 * list, so BindToForm and CreateFromForm build the controls first if they do not exist yet.
 */
using System;
using System.ComponentModel;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests the status of the current release.
    /// </summary>
    [Serializable]
    [DisplayName("Release Status")]
    [Description("Tests the status of the current release.")]
    [CustomEditor(typeof(ReleaseStatusPredicateEditor))]
    public sealed class ReleaseStatusPredicate : PredicateBase
    {
        public ReleaseStatusPredicate()
        {
            // Deployed is the default, which matches the editor's preselected button.
            this.TrueStatus = ReleaseStatus.Deployed;
        }

        [Persistent]
        public string TrueStatus { get; set; }

        public override bool Evaluate(IActionExecutionContext context)
        {
            var release = DB.Releases_GetReleaseSlim(context.ApplicationId, context.ReleaseNumber);

            string statusName = string.Empty;
            // A null or empty status name is treated as an empty string, so it matches only a
            // TrueStatus of "".
            if (!string.IsNullOrEmpty(release.ReleaseStatus_Name))
                statusName = release.ReleaseStatus_Name;

            // String == is ordinal and case-sensitive, so "deployed" would not match the Deployed
            // constant if their case differed.
            return this.TrueStatus == statusName;
        }
        public override string ToString()
        {
            return string.Format("Release status is '{0}'", this.TrueStatus);
        }
    }

    public sealed class ReleaseStatusPredicateEditor : PredicateEditorBase
    {
        private System.Web.UI.WebControls.RadioButtonList radioButtons;
        public override void BindToForm(PredicateBase extension)
        {
            // EnsureChildControls runs CreateChildControls if it has not run yet, so radioButtons
            // is not null here.
            this.EnsureChildControls();
            var predicate = (ReleaseStatusPredicate)extension;
            this.radioButtons.SelectedValue = predicate.TrueStatus;
        }
        public override PredicateBase CreateFromForm()
        {
            this.EnsureChildControls();
            return new ReleaseStatusPredicate
            {
                TrueStatus = this.radioButtons.SelectedValue
            };
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.radioButtons = new System.Web.UI.WebControls.RadioButtonList();
            this.radioButtons.Items.Add(new System.Web.UI.WebControls.ListItem("Active", ReleaseStatus.Active));
            // The label reads "Canceled", but the stored value is the ReleaseStatus.Cancelled
            // constant, and only the value is compared in Evaluate.
            this.radioButtons.Items.Add(new System.Web.UI.WebControls.ListItem("Canceled", ReleaseStatus.Cancelled));
            this.radioButtons.Items.Add(new System.Web.UI.WebControls.ListItem("Deployed", ReleaseStatus.Deployed));
            // The default selection matches the predicate's default status.
            this.radioButtons.SelectedValue = ReleaseStatus.Deployed;
            Controls.Add(this.radioButtons);
        }
    }
}
