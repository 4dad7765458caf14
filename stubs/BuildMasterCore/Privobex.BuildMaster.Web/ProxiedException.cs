// Plain stand-in of the host's web helpers (Privobex.BuildMaster.Web): an exception that stands for one raised in another
// process. Not the real server.
namespace Privobex.BuildMaster.Web
{
    public abstract partial class ProxiedException : Exception
    {
        /// <summary>The full name of the type of the exception that was raised there.</summary>
        public abstract string OriginalExceptionType { get; }
    }
}
