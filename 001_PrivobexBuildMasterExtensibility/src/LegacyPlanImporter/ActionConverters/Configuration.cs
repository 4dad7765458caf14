/*
 * Converts the legacy deploy and export configuration-file actions. Both map the same four
 * properties in the same way, each through ConvertLegacyExpression.
 */
using Privobex.BuildMaster.Extensibility.Actions.Configuration;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.Configuration;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class Configuration
    {
        public sealed class DeployConfigurationFile : IActionOperationConverter<DeployConfigurationFileAction, DeployConfigurationFileOperation>
        {
            public ConvertedOperation<DeployConfigurationFileOperation> ConvertActionToOperation(DeployConfigurationFileAction action, IActionConverterContext context)
            {
                return new DeployConfigurationFileOperation
                {
                    ConfigurationFileName = context.ConvertLegacyExpression(action.ConfigurationFileName),
                    InstanceName = context.ConvertLegacyExpression(action.InstanceName),
                    TargetDirectory = context.ConvertLegacyExpression(action.OverriddenSourceDirectory),
                    OutputFileName = context.ConvertLegacyExpression(action.CustomFileName)
                };
            }
        }

        public sealed class ExportConfigurationFile : IActionOperationConverter<ExportConfigurationFileAction, ExportConfigurationFileOperation>
        {
            public ConvertedOperation<ExportConfigurationFileOperation> ConvertActionToOperation(ExportConfigurationFileAction action, IActionConverterContext context)
            {
                // Field for field the same as DeployConfigurationFile above, including the
                // source-to-target directory mapping.
                return new ExportConfigurationFileOperation
                {
                    ConfigurationFileName = context.ConvertLegacyExpression(action.ConfigurationFileName),
                    InstanceName = context.ConvertLegacyExpression(action.InstanceName),
                    TargetDirectory = context.ConvertLegacyExpression(action.OverriddenSourceDirectory),
                    OutputFileName = context.ConvertLegacyExpression(action.CustomFileName)
                };
            }
        }
    }
}
