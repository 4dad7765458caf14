// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of a legacy
// predicate, and its check before the predicate is saved.
using Privobex.BuildMaster.Extensibility.Predicates;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class PredicateEditorBase : ExtensionEditorBase, IValidatingEditor
    {
        public event EventHandler<ValidationEventArgs<PredicateBase>> ValidateBeforeSave;

        public abstract void BindToForm(PredicateBase extension);
        public abstract PredicateBase CreateFromForm();

        string IValidatingEditor.Validate(object extension)
        {
            var e = new ValidationEventArgs<PredicateBase>((PredicateBase)extension);
            this.ValidateBeforeSave?.Invoke(this, e);
            return e.Message == null ? null : e.ValidLevel + ": " + e.Message;
        }
    }
}
