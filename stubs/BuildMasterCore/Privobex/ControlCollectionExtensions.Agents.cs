// Plain stand-in of the host's helper library (Privobex): a part of a form shown only while a box is checked.
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;

namespace Privobex
{
    public static partial class ControlCollectionExtensions
    {
        public static void BindVisibility(this ControlCollection collection, CheckBox checkBox, Control target) =>
            collection.Add(new RenderJQueryDocReadyDelegator(w =>
                w.WriteLine("$('#{0}').change(function() {{ $('#{1}').toggle(this.checked); }}).change();", checkBox.ClientID, target.ClientID)));
    }
}
