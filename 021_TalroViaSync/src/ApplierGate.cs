using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Decides, once per apply turn, whether the applier may proceed or
/// must yield to a sale.
/// </summary>
/// <remarks>
/// <para>
/// The applier is a background task. The sale in this business is the
/// counter process waiting at a till with a customer in front of it,
/// and that is the one thing that must never wait on the applier.
/// Applying takes the pool's only writer connection and holds the
/// journal until commit, so running while a sale is open would stall
/// the sale behind catch-up. The gate is the whole defence: a
/// background task that neither owns the counter nor is woken by it
/// cannot overlap a sale.
/// </para>
/// <para>
/// Yield rather than apply half a chunk. A chunk that touches a bill
/// applies inside one transaction by design; cutting one short in
/// order to get to the counter faster would put a bill between the two
/// states a reader can see, which is the one outcome the journal
/// discipline exists to prevent. So the gate is all-or-nothing at the
/// chunk boundary: either this chunk completes, or it waits for the
/// next boundary.
/// </para>
/// <para>
/// The <see cref="ConsecutiveYieldLimit"/> bound is the other half of
/// the answer and it is not cosmetic. Yielding forever is worse than
/// stalling a sale, because it turns the per-row apply budget into the
/// unbounded term in the catch-up bound the handover promises the
/// POS-side poller. After the limit the applier proceeds regardless:
/// that is measured work, bounded by the chunk budget, and a day that
/// genuinely never closes is a smaller evil than a summary that cannot
/// be written. Counting them is what makes the situation visible at all.
/// </para>
/// </remarks>
public sealed class ApplierGate
{
    /// <summary>
    /// How many consecutive boundaries the gate yields at before
    /// letting one chunk through.
    /// </summary>
    /// <remarks>
    /// Treated as a constant in the precise sense: fixed at build time,
    /// and a caller has no settings dial for it.
    /// </remarks>
    public const int ConsecutiveYieldLimit = 32;

    private readonly ICounterActivity counter;

    /// <summary>
    /// Not synchronised, so one gate serves one applier loop calling Admit in turn.
    /// </summary>
    private int _consecutiveYields;

    public ApplierGate(ICounterActivity counter)
    {
        ArgumentNullException.ThrowIfNull(counter);
        this.counter = counter;
    }

    /// <summary>
    /// Yields that have happened in a row since the last chunk that
    /// proceeded. Starts at zero.
    /// </summary>
    public int ConsecutiveYields => _consecutiveYields;

    /// <summary>
    /// Says whether the applier may take a chunk now, and remembers
    /// what it said.
    /// </summary>
    public ApplierAdmission Admit()
    {
        // With no sale open the streak is broken, so the count restarts from zero and the next
        // sale gets the full run of yields again.
        if (!counter.SaleInProgress)
        {
            _consecutiveYields = 0;
            return ApplierAdmission.Proceed;
        }

        // After 32 yields in a row the 33rd boundary proceeds; the count then restarts, so under a
        // sale that never closes one chunk in 33 still goes through.
        if (_consecutiveYields >= ConsecutiveYieldLimit)
        {
            _consecutiveYields = 0;
            return ApplierAdmission.Proceed;
        }

        // Only a yield increments, so the counter never exceeds the limit and cannot overflow.
        _consecutiveYields++;
        return ApplierAdmission.Yield;
    }
}
