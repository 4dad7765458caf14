/*
 * Runs an issue-tracking operation for the current application. ExecuteAsync looks up the
 * application and, if it has an issue tracking provider, deserializes it, forwards its log
 * messages and applies the category filter. It then hands the provider to ExecuteForConnection or
 * ExecuteForLegacyProvider, depending on whether the provider is a connection. Separately, if the
 * application allows built-in issues, ExecuteForBuildMaster runs after the provider step.
 * Subclasses supply those three steps; the work runs synchronously and a completed task is
 * returned.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;
using System.Linq;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Operations.IssueTracking
{
    public abstract class IssueTrackingOperationBase : ExecuteOperation
    {
        protected IssueTrackingOperationBase()
        {
        }

        /// <summary>
        /// Sealed so that every subclass goes through the same context check and dispatch order.
        /// </summary>
        public sealed override Task ExecuteAsync(IOperationExecutionContext context)
        {
            var buildMasterContext = context as IGenericBuildMasterContext;
            if (buildMasterContext == null)
                throw new NotSupportedException("An instance of IGenericBuildMasterContext is required for this operation");

            // First throws if the lookup returns no application row.
            var app = Privobex.BuildMaster.Data.DB.Applications_GetApplication(buildMasterContext.ApplicationId).Applications_Extended.First();

            if (app.IssueTracking_Provider_Id != null)
            {
                var providerRow = Privobex.BuildMaster.Data.DB.Providers_GetProvider(app.IssueTracking_Provider_Id);
                if (providerRow == null)
                    throw new InvalidOperationException("Invalid issue tracking provider ID.");

                // The provider is disposed when this block ends, after the subclass step has used
                // it.
                using (var provider = (IssueTrackingProviderBase)Persistence.DeserializeFromPersistedObjectXml(providerRow.Provider_Configuration))
                {
                    // Relays provider log messages into this operation's log.
                    provider.LogReceived += (s, e) => this.Log(e.LogLevel, e.Message);

                    if (provider is ICategoryFilterable)
                        ((ICategoryFilterable)provider).CategoryIdFilter = Persistence.DeserializeToStringArray(app.IssueTracking_CategoryIdList_Text);

                    var connection = provider as IssueTrackerConnectionBase;
                    if (connection != null)
                    {
                        IssueTrackerApplicationConfigurationBase filterConfig = null;
                        // The filter configuration stays null when the application stores none;
                        // the connection context receives it either way.
                        if (!string.IsNullOrWhiteSpace(app.IssueTracking_Filter_Configuration))
                            filterConfig = (IssueTrackerApplicationConfigurationBase)Persistence.DeserializeFromPersistedObjectXml(app.IssueTracking_Filter_Configuration);

                        var connectionContext = new IssueTrackerConnectionContext(buildMasterContext, filterConfig);

                        this.ExecuteForConnection(connection, connectionContext, context);
                    }
                    else
                    {
                        this.ExecuteForLegacyProvider(provider, context);
                    }
                }
            }

            if (app.IssueTracking_AllowBuildMasterIssues_Indicator)
            {
                this.ExecuteForBuildMaster(context);
            }

            // Returns an already completed task because all the work above runs synchronously.
            return Task.FromResult<object>(null);
        }
        private void Provider_LogReceived(object sender, LogReceivedEventArgs e)
        {
            this.Log(e.LogLevel, e.Message);
        }

        protected abstract void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context);
        protected abstract void ExecuteForLegacyProvider(IssueTrackingProviderBase provider, IOperationExecutionContext context);
        protected abstract void ExecuteForBuildMaster(IOperationExecutionContext context);
    }
}
