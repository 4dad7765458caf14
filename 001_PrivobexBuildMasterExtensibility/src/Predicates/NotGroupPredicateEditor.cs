/*
 * Editor for NotGroupPredicate, which has no settings of its own. The form shows only an
 * information box, and binding ignores the predicate passed in. Each CreateFromForm call returns a
 * new NotGroupPredicate.
 */
using System.Web.UI;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    public sealed class NotGroupPredicateEditor : PredicateEditorBase
    {
        protected override void CreateChildControls()
        {
            this.Controls.Add
            (
                new InfoBox
                { 
                    BoxType = InfoBox.InfoBoxTypes.Information,
                    Controls = {new HtmlEncodedLiteral("There are no editable options for this predicate type.")}
                }                
            );
            base.CreateChildControls();
        }

        public override void BindToForm(PredicateBase extension)
        {
        }

        public override PredicateBase CreateFromForm()
        {
            // Child predicates are not edited here, so the array starts empty rather than null.
            return new NotGroupPredicate()
            {
                Predicates = new PredicateBase[]{}
            };
        }
    }
}
