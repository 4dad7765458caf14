// Plain stand-in of the host's SDK: legacy source control providers (Privobex.BuildMaster.Extensibility.Providers.SourceControl).
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;
using Privobex.Extensibility.Agents;

namespace Privobex.BuildMaster.Extensibility.Providers.SourceControl
{
    /// <summary>A source control system configured on the server; it writes the files it gets through its agent.</summary>
    public abstract partial class SourceControlProviderBase : IDisposable
    {
        public event EventHandler<LogReceivedEventArgs> LogReceived;

        public Agent Agent { get; private set; }

        /// <summary>The agent of the server the files go to.</summary>
        public void SetAgent(Agent agent, bool ownsAgent) => this.Agent = agent;

        /// <summary>Writes the latest files of <paramref name="sourcePath"/> into <paramref name="targetPath"/> on the agent.</summary>
        public abstract void GetLatest(string sourcePath, string targetPath);

        protected void Log(MessageLevel level, string message) => this.LogReceived?.Invoke(this, new LogReceivedEventArgs(level, message));

        public virtual void Dispose()
        {
        }
    }

    public partial interface ILabelingProvider
    {
        void ApplyLabel(string label, string sourcePath);
        void GetLabeled(string label, string sourcePath, string targetPath);
    }

    public partial interface IBranchingProvider
    {
        void Branch(string sourcePath, string targetPath, string comment);
    }
}
