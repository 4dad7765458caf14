/*
 * Hands the shared application email editor a new approval-required notifier, which the editor
 * then fills from its form fields.
 */
namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public sealed class ApprovalRequiredNotifierEditor : ApplicationEmailNotifierEditorBase
    {
        protected override NotifierBase CreateNotifierInstance()
        {
            return new ApprovalRequiredNotifier();
        }
    }
}
