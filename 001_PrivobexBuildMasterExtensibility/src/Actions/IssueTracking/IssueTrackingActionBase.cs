/*
 * Resolves the current application's issue-tracking setup and hands the work to one of three
 * abstract hooks that derived actions implement. Execute loads the application row. If a provider
 * id is set, it deserializes the stored provider configuration and forwards the provider's log
 * events to this action. It then applies the category filter and calls ExecuteForConnection or
 * ExecuteForLegacyProvider, depending on whether the object is an IssueTrackerConnectionBase.
 * Separately, ExecuteForBuildMaster runs afterwards whenever built-in issues are allowed, so one
 * execution can call two hooks.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    /// <summary>
    /// Routes an issue-tracking action to the application's issue tracker, as a connection or a
    /// legacy provider, and then to the built-in issues when the application allows them.
    /// </summary>
    public abstract class IssueTrackingActionBase : ActionBase
    {
        protected override void Execute()
        {
            // First() throws InvalidOperationException when the application has no extended row,
            // so an unknown ApplicationId fails the action here.
            var app = DB.Applications_GetApplication(this.Context.ApplicationId).Applications_Extended.First();

            if (app.IssueTracking_Provider_Id != null)
            {
                var providerRow = DB.Providers_GetProvider(app.IssueTracking_Provider_Id);
                // A provider id with no matching row fails the whole action; the built-in issue
                // hook is not reached either.
                if (providerRow == null)
                    throw new InvalidOperationException("Invalid issue tracking provider ID.");

                // The using block disposes the provider as soon as the chosen hook returns, so
                // hooks must finish all work with it before returning and must not keep a
                // reference.
                using (var provider = (IssueTrackingProviderBase)Persistence.DeserializeFromPersistedObjectXml(providerRow.Provider_Configuration))
                {
                    // Each provider message reaches this action's log at the provider's own level.
                    provider.LogReceived += (s, e) => this.Log(e.LogLevel, e.Message);

                    // Only providers that implement ICategoryFilterable receive the application's
                    // category ids, which are stored as serialized text.
                    if (provider is ICategoryFilterable)
                        ((ICategoryFilterable)provider).CategoryIdFilter = Persistence.DeserializeToStringArray(app.IssueTracking_CategoryIdList_Text);

                    var connection = provider as IssueTrackerConnectionBase;
                    if (connection != null)
                    {
                        IssueTrackerApplicationConfigurationBase filterConfig = null;
                        // A blank filter configuration leaves filterConfig null, and the
                        // connection context is then built with a null configuration.
                        if (!string.IsNullOrWhiteSpace(app.IssueTracking_Filter_Configuration))
                            filterConfig = (IssueTrackerApplicationConfigurationBase)Persistence.DeserializeFromPersistedObjectXml(app.IssueTracking_Filter_Configuration);

                        this.ExecuteForConnection(connection, new IssueTrackerConnectionContext(this.Context, filterConfig));
                    }
                    else
                    {
                        this.ExecuteForLegacyProvider(provider);
                    }
                }
            }

            // This check runs whether or not a provider hook ran above, so a connection or
            // provider and the built-in issues can both be handled.
            if (app.IssueTracking_AllowBuildMasterIssues_Indicator)
                this.ExecuteForBuildMaster();
        }

        protected abstract void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext context);
        protected abstract void ExecuteForLegacyProvider(IssueTrackingProviderBase provider);
        protected abstract void ExecuteForBuildMaster();
    }
}
