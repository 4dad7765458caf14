// Plain stand-in of the host's data layer: a transaction of a connection is a copy of the store taken at its start,
// put back on rollback.
using Newtonsoft.Json.Linq;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class Context
        {
            private JObject transactionStart;

            public void BeginTransaction() => this.transactionStart = (JObject)store.DeepClone();
            public void CommitTransaction() => this.transactionStart = null;

            public void RollbackTransaction()
            {
                store = this.transactionStart ?? throw new InvalidOperationException("No transaction.");
                this.transactionStart = null;
            }
        }
    }
}
