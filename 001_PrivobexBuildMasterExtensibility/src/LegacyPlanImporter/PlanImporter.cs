/*
 * Converts a stored deployment plan into one scoped statement block. ImportPlan creates a
 * throwaway importer, which reads the plan's action groups and actions from the database, sorts
 * both by sequence and converts each group in turn. The importer passes itself as the logger, so
 * messages from action conversion land in its list. It also gathers variable assignments so the
 * final block can set them first. A flag carried from one group to the next decides where an await
 * goes after parallel groups.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using static Privobex.AH;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter
{
    public sealed class PlanImporter : ILogger
    {
        /// <summary>
        /// A parallel group sets this and the next non-parallel group clears it, emitting an await
        /// before itself; it links consecutive calls to ImportActionGroup.
        /// </summary>
        private bool inAsyncContext;
        private List<IMessage> logMessages = new List<IMessage>();
        /// <summary>
        /// Assignments found in any action, used only to emit placeholder assignments at the top of
        /// the script.
        /// </summary>
        private List<AssignVariableStatement> assignVariableStatements = new List<AssignVariableStatement>();

        private PlanImporter()
        {
        }

        public static ImportedPlan ImportPlan(int planId)
        {
            var importer = new PlanImporter();
            // Arguments run left to right, so the whole import finishes and fills logMessages
            // before ImportedPlan copies it.
            return new ImportedPlan(importer.ImportPlanInternal(planId), importer.logMessages);
        }
        private ScopedStatementBlock ImportPlanInternal(int planId)
        {
            var results = DB.Plans_GetDeploymentPlan(planId);
            // Group join: each plan group gets its actions, possibly none, with groups ordered by
            // plan sequence and actions by action sequence.
            var groups =
                from g in results.DeploymentPlanActionGroups_Extended
                join a in results.ActionGroupActions_Extended on g.ActionGroup_Id equals a.ActionGroup_Id into actions
                orderby g.DeploymentPlanActionGroup_Sequence
                select new { g, actions = from a in actions orderby a.Action_Sequence select a };

            var statements = new List<Statement>();

            foreach (var g in groups)
            {
                // ImportActionGroup is an iterator; AddRange runs it here, one group at a time in
                // order, which the inAsyncContext hand-off depends on.
                statements.AddRange(this.ImportActionGroup(g.g, g.actions));
            }

            // Each collected variable is first set to the text <uninitialized> ahead of all group
            // statements, so the name is assigned at the top scope before any nested block assigns
            // it.
            return new ScopedStatementBlock(
                this.assignVariableStatements.Select(s => new AssignVariableStatement(s.VariableName, "<uninitialized>")).Concat(statements)
            );
        }

        private IEnumerable<Statement> ImportActionGroup(DeploymentPlanActionGroups_Extended group, IEnumerable<ActionGroupActions_Extended> actions)
        {
            var actionStatements = new List<Statement>();

            foreach (var a in actions)
            {
                var s = ActionImporter.ImportAction(a, group, this);
                
                // Checked before the wrapping below, which would hide the assignment inside
                // another statement.
                if (s is AssignVariableStatement assign)
                    this.assignVariableStatements.Add(assign);

                // An action-level server is applied only when it differs from the group's server.
                // A server group becomes a loop over its members; a single server becomes a
                // set-context block using the name or, failing that, the variable name.
                if (a.Server_Id != null && a.Server_Id != group.Server_Id)
                {
                    if (a.ServerType_Code == ServerTypeCodes.Group)
                    {
                        s = new ContextIterationStatement(
                            "server",
                            ServersInGroupFunction(a.Server_Name),
                            new ScopedStatementBlock(s)
                        );
                    }
                    else
                    {
                        s = new SetContextStatement(
                            "server",
                            CoalesceStr(a.Server_Name, a.Server_Variable_Name),
                            new ScopedStatementBlock(s)
                        );
                    }
                }

                // Disabled actions stay in the script, wrapped under a predicate on the literal
                // false.
                if (!a.Active_Indicator)
                    s = new PredicateStatement(new TruePredicate("false"), new ScopedStatementBlock(s));

                actionStatements.Add(s);
            }

            var actionBlock = new ScopedStatementBlock(actionStatements);

            // Wrappers are applied innermost first: group predicate, server, deployable,
            // deployable iteration, disabled guard, then async directive. Each one wraps the
            // previous statement, or the bare action block if none exists yet.
            Statement groupStatement = null;

            if (!string.IsNullOrWhiteSpace(group.Predicate_Configuration))
            {
                var predicate = PredicateImporter.ConvertPredicate((PredicateBase)Persistence.DeserializeFromPersistedObjectXml(group.Predicate_Configuration));
                groupStatement = new PredicateStatement(predicate, actionBlock);
            }

            if (group.Server_Id != null || !string.IsNullOrEmpty(group.Server_Variable_Name))
            {
                if (group.ServerType_Code == ServerTypeCodes.Group)
                {
                    // The object cast makes each null test a reference comparison, bypassing any
                    // == overload on Statement.
                    groupStatement = new ContextIterationStatement(
                        "server",
                        ServersInGroupFunction(group.Server_Name),
                        (object)groupStatement == null ? actionBlock : new ScopedStatementBlock(groupStatement)
                    );
                }
                else
                {
                    groupStatement = new SetContextStatement(
                        "server",
                        CoalesceString(group.Server_Name, group.Server_Variable_Name),
                        (object)groupStatement == null ? actionBlock : new ScopedStatementBlock(groupStatement)
                    );
                }
            }

            if (!string.IsNullOrEmpty(group.Deployable_Name))
            {
                string deployableName = group.Deployable_Name;
                // Example: application Web and deployable Api give Web::Api; with no referenced
                // application the name stays Api.
                if (!string.IsNullOrWhiteSpace(group.Referenced_Application_Name))
                    deployableName = group.Referenced_Application_Name + "::" + deployableName;

                groupStatement = new SetContextStatement(
                   "deployable",
                   deployableName,
                   (object)groupStatement == null ? actionBlock : new ScopedStatementBlock(groupStatement)
               );
            }

            if (group.Iterate_Deployables_Indicator)
            {
                groupStatement = new ContextIterationStatement(
                    "deployable",
                    DeployablesInReleaseFunction(),
                    (object)groupStatement == null ? actionBlock : new ScopedStatementBlock(groupStatement)
                );
            }

            if (group.Active_Indicator)
            {
                // An active group with no wrapper still needs a statement to carry the
                // description, so the action block is wrapped anonymously.
                groupStatement = groupStatement == null ? new AnonymousBlockStatement(actionBlock) : groupStatement;
            }
            else
            {
                groupStatement = new PredicateStatement(
                    new TruePredicate("false"),
                    (object)groupStatement == null ? actionBlock : new ScopedStatementBlock(groupStatement)
                );
            }

            // Either part alone is enough; a null part concatenates as empty text.
            if (!string.IsNullOrWhiteSpace(group.ActionGroup_Name) || !string.IsNullOrWhiteSpace(group.ActionGroup_Description))
                groupStatement.Description = group.ActionGroup_Name + Environment.NewLine + group.ActionGroup_Description;

            // Example: parallel groups P1 and P2 followed by S give async P1, async P2, await, S.
            // P2 adds no await because the flag clears only on a non-parallel group.
            if (group.Parallel_Indicator)
            {
                this.inAsyncContext = true;
                groupStatement = new ExecutionDirectiveStatement(new ScopedStatementBlock(groupStatement), new ExecutionDirective { Asynchronous = true});
            }
            else if (this.inAsyncContext)
            {
                this.inAsyncContext = false;
                // The await is yielded before this group's statement so the earlier parallel work
                // finishes before it starts.
                yield return new AwaitStatement();
            }

            yield return groupStatement;
        }

        /// <summary>
        /// Builds, as text, a call to the vector function DeployablesInRelease with no arguments,
        /// used as the list a deployable loop runs over.
        /// </summary>
        private static string DeployablesInReleaseFunction()
        {
            return new ProcessedString(
                new FunctionTextValue(
                    new RuntimeVariableName(
                        "DeployablesInRelease",
                        RuntimeValueType.Vector
                    )
                )
            ).ToString();
        }
        /// <summary>
        /// Builds a call to the vector function ServersInGroup the same way, passing the group name
        /// as a literal argument.
        /// </summary>
        private static string ServersInGroupFunction(string serverGroupName)
        {
            return new ProcessedString(new FunctionTextValue(
                new RuntimeVariableName("ServersInGroup", RuntimeValueType.Vector),
                new LiteralTextValue(serverGroupName)
            )).ToString();
        }

        /// <summary>
        /// Only the level and text of each logged message are kept.
        /// </summary>
        void ILogSink.Log(IMessage message)
        {
            this.logMessages.Add(new ImportedPlan.LogMessage(message.Level, message.Message));
        }
    }
}
