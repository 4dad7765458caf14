/*
 * Decides whether the deployable running the current action group is included in, or only
 * referenced by, the current release, and provides an editor with two grouped radio buttons that
 * choose which inclusion type makes it true. Evaluate loads the release by application and release
 * number, fetches that release's deployable rows, and looks for a row with both the context's
 * deployable and the configured type code. The editor maps the two buttons to
 * DeployableInclusionTypes codes in both directions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests whether the current script is executing due to the deployable status (included or referenced) of a specified deployable.
    /// </summary>
    [Serializable]
    [DisplayName("Deployable Status")]
    [Description("Tests the status (included or referenced) of the currently executing deployable.")]
    [CustomEditor(typeof(DeployablePredicateEditor))]
    public sealed class DeployablePredicate : PredicateBase
    {
        [Persistent]
        public string DeployableInclusionType { get; set; }

        public override bool Evaluate(IActionExecutionContext context)
        {
            var release = DB.Releases_GetReleaseSlim(context.ApplicationId, context.ReleaseNumber);
            var inclusions = DB
                .Releases_GetReleaseDeployables(context.ApplicationId, release.Release_Id);
            // A null DeployableId is replaced by its default value before matching, and an empty
            // list of inclusions gives false.
            return inclusions.Any(d => d.Deployable_Id == context.DeployableId.GetValueOrDefault() && d.InclusionType_Code == this.DeployableInclusionType);
        }
        public override string ToString()
        {
            // DataDomain supplies the display name of the stored code, which is lower-cased so it
            // reads as part of the sentence.
            return "Deployable is " + DataDomain<DeployableInclusionTypes>.GetName(this.DeployableInclusionType).ToLowerInvariant();
        }
    }

    internal sealed class DeployablePredicateEditor : PredicateEditorBase
    {
        private RadioButton btnInclused;
        private RadioButton btnReferenced;

        public override void BindToForm(PredicateBase extension)
        {
            var predicate = (DeployablePredicate)extension;
            // Any code other than the two known ones leaves the buttons unchanged, so the Included
            // default from CreateChildControls stays checked.
            if (predicate.DeployableInclusionType == DeployableInclusionTypes.Referenced)
                btnReferenced.Checked = true;
            else if (predicate.DeployableInclusionType == DeployableInclusionTypes.Included)
                btnInclused.Checked = true;
        }

        public override PredicateBase CreateFromForm()
        {
            // Included is saved whenever Referenced is not checked, so the form always yields one
            // of the two codes.
            return new DeployablePredicate { DeployableInclusionType = this.btnReferenced.Checked ? DeployableInclusionTypes.Referenced : DeployableInclusionTypes.Included };
        }

        protected override void CreateChildControls()
        {
            // The shared GroupName makes the two buttons mutually exclusive, and Included starts
            // checked.
            btnInclused = new RadioButton { Text = DataDomain<DeployableInclusionTypes>.GetName(DeployableInclusionTypes.Included), GroupName = "DeployableType", Checked = true };
            btnReferenced = new RadioButton { Text = DataDomain<DeployableInclusionTypes>.GetName(DeployableInclusionTypes.Referenced), GroupName = "DeployableType" };

            this.Controls.Add(new Control[]
            {
                new P("Evaluate to true when the action group's deployable is:"),
                new Div(btnInclused),
                new Div(btnReferenced)
            });
        }
    }
}
