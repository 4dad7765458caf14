/*
 * Hands the shared application email editor a new approval-received notifier, which the editor
 * then fills from its form fields.
 */
namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public sealed class ApprovalReceivedNotifierEditor : ApplicationEmailNotifierEditorBase
    {
        protected override NotifierBase CreateNotifierInstance()
        {
            return new ApprovalReceivedNotifier();
        }
    }
}
