// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the legacy editor of a
// promotion requirement.
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class PromotionRequirementEditorBase : ExtensionEditorBase
    {
        public abstract void BindToForm(PromotionRequirementBase extension);
        public abstract PromotionRequirementBase CreateFromForm();
    }
}
