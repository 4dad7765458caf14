// Plain stand-in of the host's agent library (Privobex.Agents, Privobex.Extensibility.Agents): not the real server.
namespace Privobex.Agents
{
    /// <summary>File operations on the machine of an agent.</summary>
    public partial interface IFileOperationsExecuter
    {
        string GetBaseWorkingDirectory();
        string CombinePath(params string[] parts);
    }

    public static partial class FileOperationsExecuter
    {
        public static string GetBaseWorkingDirectory(IFileOperationsExecuter fileOps) => fileOps.GetBaseWorkingDirectory();
    }
}

namespace Privobex.Extensibility.Agents
{
    /// <summary>A connection to a server: hands out its services (file operations, processes ...).</summary>
    public abstract partial class Agent
    {
        /// <summary>The service, or null when this agent does not offer it.</summary>
        public abstract TService GetService<TService>() where TService : class;
    }
}
