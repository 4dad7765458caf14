using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// A connection to a server's agent: hands out the server's services and restarts the server.
    /// </summary>
    public abstract class AgentConnection : IDisposable
    {
        public abstract string Endpoint { get; }

        /// <summary>
        /// The service of that type, or null when the agent does not offer it.
        /// </summary>
        public Task<object> TryGetServiceAsync(Type serviceType) => this.TryGetServiceInternalAsync(serviceType);

        /// <summary>
        /// Restarts the server, waits out the grace period, then asks every second until the agent
        /// answers again.
        /// </summary>
        public async Task RestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
        {
            await this.InitiateRestartAsync(gracePeriod, cancellationToken).ConfigureAwait(false);
            await Task.Delay(gracePeriod, cancellationToken).ConfigureAwait(false);
            while (!await this.IsFinishedRestartingAsync(cancellationToken).ConfigureAwait(false))
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract Task<object> TryGetServiceInternalAsync(Type serviceType);
        protected virtual void Dispose(bool disposing)
        {
        }
        internal abstract Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken);
        internal abstract Task<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken);
    }
}
