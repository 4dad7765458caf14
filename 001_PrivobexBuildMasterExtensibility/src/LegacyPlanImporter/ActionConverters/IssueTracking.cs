/*
 * Converts legacy issue-tracking actions into operations. Each nested converter builds one
 * operation from one action type, passing text fields through the context's legacy-expression
 * conversion.
 */
using Privobex.BuildMaster.Extensibility.Actions.IssueTracking;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.IssueTracking;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class IssueTracking
    {
        public sealed class AddIssueComment : IActionOperationConverter<AppendIssueDescriptionAction, AddIssueCommentOperation>
        {
            public ConvertedOperation<AddIssueCommentOperation> ConvertActionToOperation(AppendIssueDescriptionAction action, IActionConverterContext context)
            {
                // The action's appended text becomes the comment text, and its status filter is
                // carried over; both are converted as legacy expressions.
                return new AddIssueCommentOperation
                {
                    CommentText = context.ConvertLegacyExpression(action.TextToAppend),
                    StatusFilter = context.ConvertLegacyExpression(action.StatusFilter)
                };
            }
        }

        public sealed class CloseIssues : IActionOperationConverter<CloseIssuesAction, CloseIssuesOperation>
        {
            public ConvertedOperation<CloseIssuesOperation> ConvertActionToOperation(CloseIssuesAction action, IActionConverterContext context)
            {
                // Nothing is read from the action or the context, so every close action maps to an
                // operation with default settings.
                return new CloseIssuesOperation();
            }
        }
    }
}
