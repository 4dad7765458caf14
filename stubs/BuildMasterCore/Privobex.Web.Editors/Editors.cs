// Plain stand-in of the host's web library (Privobex.Web.Editors): the editors the server builds a component's form
// from. The server binds the component (BindToForm), renders the form and, on post, writes it into a new component of
// the same type (CreateFromForm).
using System.Web.UI.WebControls;

namespace Privobex.Web.Editors
{
    /// <summary>The editor of a promotion requirement: a control that binds to and writes into the instance.</summary>
    public abstract partial class PromotionRequirementEditor : Privobex.BuildMaster.Web.Controls.Extensions.InstanceEditorBase
    {
    }

    /// <summary>The editor of a resource monitor.</summary>
    public abstract partial class ResourceMonitorEditor : CompositeControl
    {
    }
}
