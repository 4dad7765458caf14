/*
 * A predicate compares whether the current promotion is contingent against its persisted
 * TrueOnContingent setting, and a web editor shows that setting as two radio buttons. The editor
 * stores true and false as the text from bool.ToString, so BindToForm, CreateFromForm and the list
 * items must agree on that text. CreateChildControls must run before BindToForm or CreateFromForm,
 * since both use the radio list it builds.
 */
using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>
    /// Tests whether the current promotion is contingent on the completion of a another promotion.
    /// </summary>
    [Serializable]
    [DisplayName("Contingent Promotion")]
    [Description("Tests whether the current promotion is contingent on the completion of another promotion.")]
    [CustomEditor(typeof(ContingentPromotionPredicateEditor))]
    public sealed class ContingentPromotionPredicate : PredicateBase
    {
        [Persistent]
        public bool TrueOnContingent { get; set; }

        public override bool Evaluate(IActionExecutionContext context)
        {
            bool isContingent = false;
            // XOR with the negated flag: when TrueOnContingent is true the result equals
            // isContingent, and when it is false the result is the inverse. With isContingent
            // false, as assigned above, the predicate returns true exactly when TrueOnContingent
            // is false.
            return isContingent ^ !this.TrueOnContingent;
        }
        public override string ToString()
        {
            if (this.TrueOnContingent)
                return "Promotion is contingent on another promotion";
            else
                return "Promotion is not contingent on another promotion";
        }
    }

    internal sealed class ContingentPromotionPredicateEditor : PredicateEditorBase
    {
        private RadioButtonList radioButtons;

        public override void BindToForm(PredicateBase extension)
        {
            var predicate = (ContingentPromotionPredicate)extension;
            this.radioButtons.SelectedValue = predicate.TrueOnContingent.ToString();
        }
        public override PredicateBase CreateFromForm()
        {
            return new ContingentPromotionPredicate
            {
                TrueOnContingent = bool.Parse(this.radioButtons.SelectedValue)
            };
        }
        protected override void CreateChildControls()
        {
            this.radioButtons = new RadioButtonList();
            this.radioButtons.Items.Add(new ListItem("Promotion is contingent on another promotion", true.ToString()));
            this.radioButtons.Items.Add(new ListItem("Promotion is not contingent on another promotion", false.ToString()));
            // Before any binding, "contingent" is preselected, so a new predicate made from an
            // untouched form has TrueOnContingent true.
            this.radioButtons.SelectedValue = true.ToString();
            this.Controls.Add(this.radioButtons);
        }
    }
}
