// Plain stand-in of the host's common library (Privobex): a value made on first use and disposed with its holder.
namespace Privobex
{
    public sealed partial class LazyDisposableAsync<T> : IDisposable where T : class, IDisposable
    {
        private readonly Lazy<T> value;

        /// <summary>The value comes from <paramref name="create"/> on first read (the code reads it only synchronously).</summary>
        public LazyDisposableAsync(Func<T> create, Func<Task<T>> createAsync) => this.value = new Lazy<T>(create);

        public T Value => this.value.Value;

        /// <summary>Disposes the value if it was made.</summary>
        public void Dispose()
        {
            if (this.value.IsValueCreated)
                this.value.Value.Dispose();
        }
    }
}
