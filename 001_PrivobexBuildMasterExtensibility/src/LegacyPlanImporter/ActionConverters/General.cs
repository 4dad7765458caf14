/*
 * Converts the legacy manual-task action to ManualOperation. The three text settings pass through
 * ConvertLegacyExpression, the description first through AH.NullIf with the empty string, and
 * SendEmailNotifications is copied as a boolean.
 */
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.General;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class General
    {
        public sealed class Manual : IActionOperationConverter<ManualAction, ManualOperation>
        {
            public ConvertedOperation<ManualOperation> ConvertActionToOperation(ManualAction action, IActionConverterContext context)
            {
                return new ManualOperation
                {
                    TaskName = context.ConvertLegacyExpression(action.TaskName),
                    TaskDescription = context.ConvertLegacyExpression(AH.NullIf(action.TaskDescription, string.Empty)),
                    AssignedToPrincipal = context.ConvertLegacyExpression(action.AssignedToPrincipal),
                    SendEmailNotifications = action.SendEmailNotifications
                };
            }
        }
    }
}
