namespace TalroVia.Application.Sync;

/// <summary>
/// Answers "is the operator INSIDE a sale RIGHT NOW" for the whole process, where one
/// Sync sweep and one counter register exist.
/// </summary>
//
// The fact is a COUNT, not a flag, so NESTED scopes compose: each scope brackets its
// own span and the last one to finish is the one that says "away" again.
public sealed class CounterActivity : ICounterActivity
{
    /// <summary>
    /// Number of open sale scopes; each BeginSale adds one and each scope's first Dispose takes one
    /// away.
    /// </summary>
    private int active;

    /// <summary>
    /// Read without a lock; the answer is only as fresh as the moment it was read and can change
    /// right after.
    /// </summary>
    public bool SaleInProgress => Volatile.Read(in active) > 0;

    public IDisposable BeginSale()
    {
        Interlocked.Increment(ref active);

        return new Scope(this);
    }

    private sealed class Scope : IDisposable
    {
        private readonly CounterActivity owner;
        /// <summary>
        /// Set once by exchange, so only the first Dispose of a scope reaches the shared count,
        /// even when two threads dispose it at the same time.
        /// </summary>
        private int disposed;

        public Scope(CounterActivity owner) => this.owner = owner;

        public void Dispose()
        {
            // A second dispose may never drive the count below the scopes that remain.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Interlocked.Decrement(ref owner.active);
            }
        }
    }
}
