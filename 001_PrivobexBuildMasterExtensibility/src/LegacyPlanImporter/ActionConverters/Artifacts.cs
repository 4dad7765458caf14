/*
 * Turns the legacy create-artifact and deploy-artifact actions into their operation forms, passing
 * text settings through the context's ConvertLegacyExpression.
 */
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Extensibility.Actions.Artifacts;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.Artifacts;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class Artifacts
    {
        public sealed class CreateArtifact : IActionOperationConverter<CreateArtifactAction,CreateArtifactOperation>
        {
            public ConvertedOperation<CreateArtifactOperation> ConvertActionToOperation(CreateArtifactAction action, IActionConverterContext context)
            {
                return new CreateArtifactOperation
                {
                    ArtifactName = context.ConvertLegacyExpression(action.ArtifactName),
                    SourceDirectory = context.ConvertLegacyExpression(AH.NullIf(action.OverriddenSourceDirectory, string.Empty))
                };
            }
        }

        public sealed class DeployArtifact : IActionOperationConverter<DeployArtifactAction, DeployArtifactOperation>
        {
            public ConvertedOperation<DeployArtifactOperation> ConvertActionToOperation(DeployArtifactAction action, IActionConverterContext context)
            {
                return new DeployArtifactOperation
                {
                    ArtifactName = context.ConvertLegacyExpression(action.ArtifactName),
                    TargetDirectory = context.ConvertLegacyExpression(AH.NullIf(action.OverriddenTargetDirectory, string.Empty)),
                    DeployAsZipFile = action.DeployAsZipFile ? "true" : null,
                    DoNotClearTargetDirectory = action.DoNotClearTargetDirectory,
                    BuildNumber = BuildMasterConfig.Artifacts.UseFurthestBuildForReferencedDeployable ? "furthest" : null
                };
            }
        }
    }
}
