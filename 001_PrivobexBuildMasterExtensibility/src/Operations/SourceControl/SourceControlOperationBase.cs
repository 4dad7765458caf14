/*
 * Shared base for source control operations: derived classes supply ProviderName and call
 * GetProvider for a configured provider instance. GetProvider finds the stored definition by name
 * and deserializes its saved configuration. It then binds the provider to the operation's agent
 * and routes its log messages into this operation's log.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Operations.SourceControl;
using Privobex.Serialization;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;

namespace Privobex.BuildMaster.Extensibility.Operations.SourceControl
{
    public abstract class SourceControlOperationBase : ExecuteOperation
    {
        public abstract string ProviderName { get; set; }

        /// <summary>
        /// Gets the source control provider for the given context.
        /// </summary>
        /// <returns>Source control provider.</returns>
        protected SourceControlProviderBase GetProvider(IOperationExecutionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // Keeps the first source control definition whose name matches ProviderName ignoring
            // case; no match throws InvalidOperationException naming the value.
            var providerDef = DB.Providers_GetProviders(ProviderTypes.SourceControl, null, null)
                .Where(p => string.Equals(p.Provider_Name, this.ProviderName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (providerDef == null)
                throw new InvalidOperationException("Invalid source control provider: " + this.ProviderName);

            // Each call builds a new instance from the stored XML, so the caller owns it and
            // disposes it.
            var provider = (SourceControlProviderBase)Persistence.DeserializeFromPersistedObjectXml(providerDef.Provider_Configuration);
            provider.SetAgent(context.Agent, false);
            provider.LogReceived += this.Provider_LogReceived;
            return provider;
        }

        private void Provider_LogReceived(object sender, LogReceivedEventArgs e)
        {
            // Forwards each provider log entry at its original level.
            this.Log(e.LogLevel, e.Message);
        }
    }
}
