/*
 * Maps the legacy generate-release-notes and create-release-note actions onto operations by
 * copying each property as it is.
 */
using Privobex.BuildMaster.Extensibility.Actions.BuildMaster;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.BuildMaster;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class BuildMaster
    {
        public sealed class GenerateReleaseNotes : IActionOperationConverter<GenerateReleaseNotesAction, GenerateReleaseNotesOperation>
        {
            public ConvertedOperation<GenerateReleaseNotesOperation> ConvertActionToOperation(GenerateReleaseNotesAction action, IActionConverterContext context)
            {
                // Unlike most converters here, no value goes through ConvertLegacyExpression, so
                // FileName and CustomCss keep whatever legacy text they held.
                return new GenerateReleaseNotesOperation
                {
                    FileName = action.FileName,
                    IncludeIssueDescriptions = action.IncludeIssueDescriptions,
                    IncludeIssueSummary = action.IncludeIssueSummary,
                    IncludeReleaseNotes = action.IncludeReleaseNotes,
                    CustomCss = action.CustomCss,
                    ClosedIssuesOnly = action.ClosedIssuesOnly
                };
            }
        }

        public sealed class CreateReleaseNote : IActionOperationConverter<CreateReleaseNoteAction, CreateReleaseNoteOperation>
        {
            public ConvertedOperation<CreateReleaseNoteOperation> ConvertActionToOperation(CreateReleaseNoteAction action, IActionConverterContext context)
            {
                // The note text is likewise copied without expression conversion.
                return new CreateReleaseNoteOperation
                {
                    ReleaseNote = action.ReleaseNote
                };
            }
        }
    }
}
