/*
 * Converts legacy source-control actions into operations for applying a label, getting labeled or
 * latest source, and tagging. Each converter first resolves the provider name, then builds the
 * operation. String settings pass through the context's legacy-expression conversion, while the
 * clear-target flag is copied unchanged. Provider resolution is written out in each of the four
 * converters, so changing it means editing all of them.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.SourceControl;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.SourceControl;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class SourceControl
    {
        public sealed class ApplyLabel : IActionOperationConverter<ApplyLabelAction, ApplyLabelOperation>
        {
            public ConvertedOperation<ApplyLabelOperation> ConvertActionToOperation(ApplyLabelAction action, IActionConverterContext context)
            {
                // A positive ProviderId wins. For ProviderId 5 the name comes from the database
                // record for provider 5, and if that lookup returns null the name stays null. For
                // 0 or below, the action's own ProviderName is used.
                string providerName;
                if (action.ProviderId > 0)
                    providerName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                else
                    providerName = action.ProviderName;

                // Only the provider name, source path and user label carry over, and each is
                // converted as a legacy expression.
                return new ApplyLabelOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    UserDefinedLabel = context.ConvertLegacyExpression(action.UserDefinedLabel)
                };
            }
        }

        public sealed class GetLabeled : IActionOperationConverter<GetLabeledAction, GetLabeledOperation>
        {
            public ConvertedOperation<GetLabeledOperation> ConvertActionToOperation(GetLabeledAction action, IActionConverterContext context)
            {
                string providerName;
                if (action.ProviderId > 0)
                    providerName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                else
                    providerName = action.ProviderName;

                // The overridden target directory becomes TargetPath, and ClearTargetDirectory is
                // copied as is rather than converted.
                return new GetLabeledOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    TargetPath = context.ConvertLegacyExpression(action.OverriddenTargetDirectory),
                    ClearTargetDirectory = action.ClearTargetDirectory,
                    UserDefinedLabel = context.ConvertLegacyExpression(action.UserDefinedLabel)
                };
            }
        }

        public sealed class GetLatest : IActionOperationConverter<GetLatestAction, GetLatestOperation>
        {
            public ConvertedOperation<GetLatestOperation> ConvertActionToOperation(GetLatestAction action, IActionConverterContext context)
            {
                string providerName;
                if (action.ProviderId > 0)
                    providerName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                else
                    providerName = action.ProviderName;

                // This is the same mapping as GetLabeled, except that no user-defined label is
                // set.
                return new GetLatestOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    TargetPath = context.ConvertLegacyExpression(action.OverriddenTargetDirectory),
                    ClearTargetDirectory = action.ClearTargetDirectory
                };
            }
        }

        /// <summary>
        /// Maps the legacy branch action to a tag operation.
        /// </summary>
        public sealed class Tag : IActionOperationConverter<BranchAction, TagOperation>
        {
            public ConvertedOperation<TagOperation> ConvertActionToOperation(BranchAction action, IActionConverterContext context)
            {
                string providerName;
                if (action.ProviderId > 0)
                    providerName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                else
                    providerName = action.ProviderName;

                // Unlike the get converters, TargetPath comes from the action's TargetPath, and
                // the action's comment is carried over.
                return new TagOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    TargetPath = context.ConvertLegacyExpression(action.TargetPath),
                    Comment = context.ConvertLegacyExpression(action.Comment)
                };
            }
        }
    }
}
