/*
 * Converts two legacy reporting actions, the artifact comparison and the directory-based report,
 * copying their settings without expression conversion.
 */
using Privobex.BuildMaster.Extensibility.Actions.Reporting;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.Reporting;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class Reporting
    {
        public sealed class CompareArtifacts : IActionOperationConverter<CompareArtifactsReportingAction,CompareArtifactsReportingOperation>
        {
            public ConvertedOperation<CompareArtifactsReportingOperation> ConvertActionToOperation(CompareArtifactsReportingAction action, IActionConverterContext context)
            {
                return new CompareArtifactsReportingOperation
                {
                    ArtifactName = action.ArtifactName,
                    OutputName = action.OutputName,
                    Scope = action.Scope.Equals("Build", System.StringComparison.OrdinalIgnoreCase) ? ArtifactComparisonScope.Build : ArtifactComparisonScope.Release
                };
            }
        }

        public sealed class FromDirectory : IActionOperationConverter<ReportFromDirectoryAction, ReportFromDirectoryOperation>
        {
            public ConvertedOperation<ReportFromDirectoryOperation> ConvertActionToOperation(ReportFromDirectoryAction action, IActionConverterContext context)
            {
                return new ReportFromDirectoryOperation
                {
                    DefaultPage = action.DefaultPage,
                    FromDirectory = action.OverriddenSourceDirectory,
                    OutputName = action.OutputName
                };
            }
        }
    }
}
