// Plain stand-in of the host's agent library (Privobex.Agents): the remote calls without arguments, and the client of the
// new ("meta") agent that Upgrade Legacy Agent tests the new agent with: the new agent library's client, connected plainly.
using System.Security;

namespace Privobex.Agents
{
    public static partial class RemoteMethodExecuter
    {
        public static Task<TResult> InvokeFuncAsync<TResult>(this IRemoteMethodExecuter exec, Func<TResult> f) => CallAsync<TResult>(exec, f);
        public static Task InvokeActionAsync(this IRemoteMethodExecuter exec, Action a) => exec.InvokeMethodAsync(a, new object[0]);
    }

    /// <summary>A client of the new agent at an endpoint (not isolated, the agent's own account).</summary>
    public sealed partial class MetaAgentClient : IDisposable
    {
        private readonly PrivobexAgentClient client;

        public MetaAgentClient(AgentEndpoint endpoint) => this.client = new PrivobexAgentClient(endpoint);

        public Task ConnectAsync() => this.client.ConnectAsync(false, null, (SecureString)null);
        public void Dispose() => this.client.Dispose();
    }
}
