/*
 * Editor for the server-error notifier that uses the base email form and only supplies the
 * notifier instance.
 */
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public sealed class ServerErrorNotifierEditor : EmailNotifierEditorBase
    {
        protected override NotifierBase CreateNotifierInstance()
        {
            return new ServerErrorNotifier();
        }
    }
}
