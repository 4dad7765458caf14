/*
 * Turns a converted operation into a script statement. It calls the action named by the alias on
 * the operation's type and passes the operation's named, default and output arguments. When the
 * operation names a server, it looks that server up in the database and wraps the call in a server
 * context.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Extensibility;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter
{
    internal static class OperationFormatter
    {
        public static Statement GetOperationStatement(IConvertedOperation config, string preferredNamespace = null)
        {
            string actionName = config.OperationType.GetCustomAttribute<ScriptAliasAttribute>().Alias;
            var qualifiedActionName = preferredNamespace != null
                ? new QualifiedName(actionName, preferredNamespace)
                : new QualifiedName(actionName);

            ActionStatement actionStatement;
            // A default argument becomes the single positional argument; otherwise no positional
            // arguments are passed.
            if (config.DefaultArgument == null)
            {
                actionStatement = new ActionStatement(qualifiedActionName, config.GetNamedArguments(), null, config.GetOutputArguments());
            }
            else
            {
                actionStatement = new ActionStatement(qualifiedActionName, config.GetNamedArguments(), new[] { config.DefaultArgument }, config.GetOutputArguments());
            }

            // The stored server ID is turned into the server's name, because the context statement
            // takes a name. An ID with no matching row throws rather than emitting the action
            // without its server.
            if (config.ServerId != null)
            {
                var server = DB.Servers_GetServer(config.ServerId)?.Servers?.FirstOrDefault();
                if (server == null)
                    throw new InvalidOperationException("Could not resolve server ID " + config.ServerId);

                return new SetContextStatement("server", server.Server_Name, new ScopedStatementBlock(actionStatement));
            }
            else
            {
                return actionStatement;
            }
        }
    }
}
