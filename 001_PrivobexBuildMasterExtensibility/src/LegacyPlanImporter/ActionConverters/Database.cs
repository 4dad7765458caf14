/*
 * Converts legacy database actions into operations. Every converter except PackageChangeScripts
 * fills an empty ProviderName from the Provider_Name of DB.Providers_GetProvider(ProviderId),
 * writes it back onto the action, then uses it as the operation's DatabaseConnectionName. Backup
 * and restore both build one path: the converted source directory, or "$CurrentDirectory" through
 * AH.CoalesceStr, joined to BackupPath. PackageChangeScripts instead derives an executable path,
 * and takes a database type name from the provider's .NET type.
 */
using System;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.Database;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter.ActionConverters
{
    internal static class Database
    {
        public sealed class BackupDatabase : IActionOperationConverter<BackupDatabaseAction, BackupDatabaseOperation>
        {
            public ConvertedOperation<BackupDatabaseOperation> ConvertActionToOperation(BackupDatabaseAction action, IActionConverterContext context)
            {
                // This assigns to the action itself, so the passed-in object is changed. If the
                // lookup result is null, ProviderName becomes null.
                if (string.IsNullOrEmpty(action.ProviderName))
                {
                    action.ProviderName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                }

                return new BackupDatabaseOperation
                {
                    DatabaseConnectionName = context.ConvertLegacyExpression(action.ProviderName),
                    DatabaseName = context.ConvertLegacyExpression(action.DbName),
                    BackupPath = context.ConvertLegacyExpression(PathEx.Combine(AH.CoalesceStr(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), "$CurrentDirectory"), action.BackupPath))
                };
            }
        }

        public sealed class RestoreDatabase : IActionOperationConverter<RestoreDatabaseAction, RestoreDatabaseOperation>
        {
            public ConvertedOperation<RestoreDatabaseOperation> ConvertActionToOperation(RestoreDatabaseAction action, IActionConverterContext context)
            {
                // Same provider-name fill-in as BackupDatabase, with the same write-back onto the
                // action.
                if (string.IsNullOrEmpty(action.ProviderName))
                {
                    action.ProviderName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                }

                return new RestoreDatabaseOperation
                {
                    DatabaseConnectionName = context.ConvertLegacyExpression(action.ProviderName),
                    DatabaseName = context.ConvertLegacyExpression(action.DbName),
                    BackupPath = context.ConvertLegacyExpression(PathEx.Combine(AH.CoalesceStr(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), "$CurrentDirectory"), action.BackupPath))
                };
            }
        }

        public sealed class PackageChangeScripts : IActionOperationConverter<PackageChangeScriptsAction, PackageChangeScriptsOperation>
        {
            public ConvertedOperation<PackageChangeScriptsOperation> ConvertActionToOperation(PackageChangeScriptsAction action, IActionConverterContext context)
            {
                string executableName;
                // With an override directory, the path is that directory joined to AH.CoalesceStr
                // of ExecutableName and the literal executable name. Without one, ExecutableName
                // alone goes through AH.NullIf.
                if (!string.IsNullOrEmpty(action.OverriddenTargetDirectory))
                {
                    executableName = PathEx.Combine(action.OverriddenTargetDirectory, AH.CoalesceStr(action.ExecutableName, "bmdbupdate.exe"));
                }
                else
                {
                    executableName = AH.NullIf(action.ExecutableName, string.Empty);
                }

                return new PackageChangeScriptsOperation
                {
                    DatabaseType = Type.GetType(action.ProviderType)?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                    ExecutableName = context.ConvertLegacyExpression(executableName),
                    ConnectionString = AH.NullIf(context.ConvertLegacyExpression(action.ConnectionString), string.Empty),
                    AdditionalFilesPath = action.IncludeAdditionalScriptFiles ? AH.CoalesceStr(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), "$CurrentDirectory") : null
                };
            }
        }

        public sealed class ExecuteChangeScripts : IActionOperationConverter<ExecuteDatabaseChangeScriptsAction, ExecuteChangeScriptsOperation>
        {
            public ConvertedOperation<ExecuteChangeScriptsOperation> ConvertActionToOperation(ExecuteDatabaseChangeScriptsAction action, IActionConverterContext context)
            {
                if (string.IsNullOrEmpty(action.ProviderName))
                {
                    action.ProviderName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                }

                return new ExecuteChangeScriptsOperation
                {
                    DatabaseConnectionName = context.ConvertLegacyExpression(action.ProviderName),
                    InitializeDatabase = action.InitializeDatabase
                };
            }
        }

        public sealed class ExecuteStatement : IActionOperationConverter<ExecuteStatementAction, ExecuteStatementOperation>
        {
            public ConvertedOperation<ExecuteStatementOperation> ConvertActionToOperation(ExecuteStatementAction action, IActionConverterContext context)
            {
                if (string.IsNullOrEmpty(action.ProviderName))
                {
                    action.ProviderName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                }

                return new ExecuteStatementOperation
                {
                    DatabaseConnectionName = context.ConvertLegacyExpression(action.ProviderName),
                    Statement = context.ConvertLegacyExpression(action.Statement)
                };
            }
        }

        public sealed class ExecuteScripts : IActionOperationConverter<ExecuteScriptsAction, ExecuteScriptsOperation>
        {
            public ConvertedOperation<ExecuteScriptsOperation> ConvertActionToOperation(ExecuteScriptsAction action, IActionConverterContext context)
            {
                if (string.IsNullOrEmpty(action.ProviderName))
                {
                    action.ProviderName = DB.Providers_GetProvider(action.ProviderId)?.Provider_Name;
                }

                // The single legacy SearchPattern is handed to ConvertLegacyMask as a one-element
                // array, with true as the second argument. The result supplies both Includes and
                // Excludes below.
                var mask = context.ConvertLegacyMask(new[] { action.SearchPattern }, true);

                return new ExecuteScriptsOperation
                {
                    DatabaseConnectionName = context.ConvertLegacyExpression(action.ProviderName),
                    Includes = mask.Includes,
                    Excludes = mask.Excludes,
                    SourceDirectory = AH.NullIf(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), string.Empty)
                };
            }
        }
    }
}
