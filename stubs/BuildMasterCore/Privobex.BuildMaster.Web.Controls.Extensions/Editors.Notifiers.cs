// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of a notifier,
// and the check the server's page runs on what an editor reads back before it saves it.
using Privobex.BuildMaster.Extensibility.Notifiers;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class NotifierEditorBase : ExtensionEditorBase
    {
        public abstract void BindToForm(NotifierBase extension);
        public abstract NotifierBase CreateFromForm();

        /// <summary>Raised by the server's page with the notifier read back from the form, before it is saved.</summary>
        public event EventHandler<ValidationEventArgs<NotifierBase>> ValidateBeforeSave;
    }
}
