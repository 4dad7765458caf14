// Plain stand-in of the host's SDK (legacy actions that need an agent service or a configured provider): not the real server.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    /// <summary>The agent service (or provider feature) an action needs; the server offers the action only where it is there.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequiresInterfaceAttribute : Attribute
    {
        public RequiresInterfaceAttribute(Type interfaceType) => this.InterfaceType = interfaceType;
        public Type InterfaceType { get; }
    }

    public abstract partial class ActionBase
    {
        /// <summary>A logger that writes to this action's log.</summary>
        protected ActionLogMessageDelegator CreateActionLogMessageDelegator() => new(this.Log);
    }

    /// <summary>An action that works through a provider configured on the server (a row of Providers, by ProviderId).</summary>
    public abstract partial class ProviderBasedAction<TProvider> : AgentBasedActionBase where TProvider : class
    {
        [Privobex.Serialization.Persistent]
        public int ProviderId { get; set; }

        /// <summary>The provider, while the action runs.</summary>
        protected TProvider Provider { get; private set; }

        protected abstract void ExecuteProviderBasedAction();

        /// <summary>Creates the provider on the agent of the context (its log goes to the action's), runs the action, and disposes it.</summary>
        protected override void Execute()
        {
            var provider = Util.Providers.CreateProviderFromId<TProvider>(this.ProviderId, this.Context.Agent, false);
            if (provider is SourceControlProviderBase sourceControl)
                sourceControl.LogReceived += (s, e) => this.Log(e.LogLevel, e.Message);
            this.Provider = provider;
            try
            {
                this.ExecuteProviderBasedAction();
            }
            finally
            {
                this.Provider = null;
                (provider as IDisposable)?.Dispose();
            }
        }

        /// <summary>The name of the provider, or a placeholder when there is no such provider.</summary>
        protected string GetProviderNameSafe() => DB.Providers_GetProvider(this.ProviderId)?.Provider_Name ?? "(unknown provider)";
    }
}

namespace Privobex
{
    using Privobex.Extensibility.Agents;

    public static partial class Util
    {
        public static partial class Providers
        {
            /// <summary>The provider of the Providers row, working through the agent (a source control provider writes its files there).</summary>
            public static T CreateProviderFromId<T>(int providerId, Agent agent, bool ownsAgent) where T : class
            {
                var provider = CreateProviderFromId<T>(providerId);
                (provider as SourceControlProviderBase)?.SetAgent(agent, ownsAgent);
                return provider;
            }
        }
    }
}
