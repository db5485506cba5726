using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>The end to end pass the trigger begins: ask for the other side's complete account without filters, compare, then request only the rows that differ until nothing is wanted.</summary>
/// <remarks>
/// A kind from <see cref="OptionalFrom"/> on whose first manifest answer is unreadable is carried as unsupported rather than guessed at, because a missing answer read as an empty account can remove rows nobody asked about.
/// </remarks>
public sealed class SharedDatasetReconciler
{
    /// <summary>The first kind the other side may not carry; from it on, an unreadable first manifest answer marks the kind unsupported instead of declining the pass.</summary>
    private const SharedEntityKind OptionalFrom = SharedEntityKind.ProductImage;

    /// <summary>The local working table.</summary>
    private readonly ISharedDatasetLocal local;

    /// <summary>The coordinator's read: its manifest and its rows.</summary>
    private readonly ISharedDatasetServer coordinator;

    /// <summary>The optional pause between one row page of a kind and the next, where the application tells the progress screen each page landed rather than only at the end of a kind.</summary>
    private readonly Func<CancellationToken, Task>? afterRowPage;

    /// <summary>Creates a reconciler over the local table and the coordinator read.</summary>
    public SharedDatasetReconciler(ISharedDatasetLocal local, ISharedDatasetServer coordinator, Func<CancellationToken, Task>? afterRowPage = null)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(coordinator);
        this.local = local;
        this.coordinator = coordinator;
        this.afterRowPage = afterRowPage;
    }

    /// <summary>Runs one pass over every registered kind and reports what was wanted, applied, retained and refused, or that the coordinator declined.</summary>
    public Task<SharedReconcileOutcome> ReconcileAsync(SharedReconcileReason reason, CancellationToken cancellationToken = default)
        => ReconcileAsync(reason, only: null, cancellationToken);

    /// <summary>Runs one pass over only the named kinds, or every registered kind when none are named, and reports what was wanted, applied, retained and refused, or that the coordinator declined.</summary>
    public async Task<SharedReconcileOutcome> ReconcileAsync(SharedReconcileReason reason, IReadOnlyCollection<SharedEntityKind>? only, CancellationToken cancellationToken = default)
    {
        // Running totals across every kind; an early decline still reports what was counted before
        // it.
        int wanted = 0, applied = 0, retained = 0;
        List<SharedRefusal> refused = [];
        List<SharedEntityKind> unsupported = [];

        // Kinds are visited in ascending order, so comparisons against OptionalFrom split them
        // into required kinds first and optional kinds after.
        foreach (SharedEntityKind kind in local.RegisteredKinds.Order())
        {
            if (only is not null && !only.Contains(kind))
            {
                continue;
            }

            // The user table is reconciled only when a caller names it explicitly; a pass over
            // every kind leaves it out.
            if (only is null && kind == SharedEntityKind.User)
            {
                continue;
            }

            // The manifest is paged by offset: after counts entries already received, so a first
            // page of 10 entries with More set asks next from 10.
            List<SharedManifestEntry> theirs = [];
            int after = 0;
            bool notCarried = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SharedManifestPage? page = await coordinator.ManifestAsync(new SharedManifestRequest(kind, after), cancellationToken).ConfigureAwait(false);
                // Only the first page of an optional kind may mark it unsupported; a failure on a
                // later page, or on a required kind, declines the whole pass.
                if (page is null && after == 0 && kind >= OptionalFrom && coordinator.LastAnswerWasUnreadable)
                {
                    notCarried = true;
                    break;
                }

                if (page is null)
                {
                    return new SharedReconcileOutcome(reason, wanted, applied, retained, refused, ReplicationRefusalReason.CoordinatorDeclined);
                }

                theirs.AddRange(page.Entries);
                if (!page.More)
                {
                    break;
                }

                // A page that claims more but carries nothing would never advance the offset, so
                // it is treated as a decline rather than looped on forever.
                if (page.Entries.Count == 0)
                {
                    return new SharedReconcileOutcome(reason, wanted, applied, retained, refused, ReplicationRefusalReason.CoordinatorDeclined);
                }

                after += page.Entries.Count;
            }

            if (notCarried)
            {
                unsupported.Add(kind);
                continue;
            }

            // The local manifest is read only after the coordinator's is complete, so an
            // unsupported kind never touches local data.
            IReadOnlyList<SharedManifestEntry> ours = await local.ManifestAsync(kind, cancellationToken).ConfigureAwait(false);
            SharedDifference difference = SharedDatasetBroadcast.Compare(theirs, ours);
            // Wanted counts rows the other side has that differ here; Extra rows stay local and
            // are only counted as retained, never removed.
            wanted += difference.Wanted.Count;
            retained += difference.Extra.Count;

            // a page may answer for only part of a batch, so what is still pending is asked for again
            foreach (SharedManifestEntry[] batch in Batches(difference.Wanted))
            {
                cancellationToken.ThrowIfCancellationRequested();
                SharedEntityKey[] pending = batch.Select(entry => entry.Key).ToArray();
                // Pending shrinks to the keys a page did not answer; a page answering 3 of 5 keys
                // leads to a second request for the other 2.
                while (pending.Length > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SharedRowPage? rows = await coordinator.RowsAsync(new SharedRowRequest(kind, pending), cancellationToken).ConfigureAwait(false);
                    if (rows is null)
                    {
                        return new SharedReconcileOutcome(reason, wanted, applied, retained, refused, ReplicationRefusalReason.CoordinatorDeclined);
                    }

                    // Rows are applied page by page, so a later decline still leaves earlier pages
                    // written and counted.
                    SharedApplyOutcome outcome = local.Apply(rows.Rows);
                    applied += outcome.Written;
                    refused.AddRange(outcome.Refusals);
                    if (afterRowPage is not null)
                    {
                        await afterRowPage(cancellationToken).ConfigureAwait(false);
                    }

                    // stop once a request answers none of what is still pending
                    HashSet<SharedEntityKey> received = [];
                    foreach (SharedEntityKey key in rows.Rows.Select(row => row.Key))
                    {
                        received.Add(key);
                    }

                    SharedEntityKey[] unanswered = [.. pending.Where(key => !received.Contains(key))];
                    // A request that answers none of what is pending ends this batch without
                    // declining the pass; those keys stay unapplied.
                    if (unanswered.Length == pending.Length)
                    {
                        break;
                    }

                    pending = unanswered;
                }
            }
        }

        // Unsupported is set only on a completed pass; declined outcomes carry none.
        return new SharedReconcileOutcome(reason, wanted, applied, retained, refused, ReplicationRefusalReason.None) { Unsupported = [.. unsupported] };
    }

    /// <summary>Splits a manifest into requests the coordinator will accept, in the same order the other side computed them.</summary>
    private static IEnumerable<SharedManifestEntry[]> Batches(IReadOnlyList<SharedManifestEntry> entries)
    {
        // With a maximum of 100 entries, 250 wanted entries go out as batches of 100, 100 and 50,
        // keeping manifest order.
        for (int at = 0; at < entries.Count; at += SharedDatasetWire.MaximumEntries)
        {
            yield return [.. entries.Skip(at).Take(SharedDatasetWire.MaximumEntries)];
        }
    }
}
