// Plain stand-in of the host's data layer: the older builder form of a stored procedure call (StoredProcs.X(...).Execute()).
namespace Privobex.BuildMaster.Data
{
    public sealed partial class StoredProc<T>
    {
        private readonly Func<T> execute;
        public StoredProc(Func<T> execute) => this.execute = execute;
        public T Execute() => this.execute();
    }
}
