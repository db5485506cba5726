using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Network;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>Writes every upstream sequence this terminal does not already hold a grant record for, one
    /// sequence after another, stopping at the first one that is not granted. The combined outcome is logged
    /// and returned.</summary>
    public async Task<SequenceBackfillOutcome> BackfillSequenceGrantsAsync(CancellationToken cancellationToken = default)
    {
        // Scopes are listed as kind and scope pairs. The scope narrows a sequence below the branch
        // level.
        ObjectDisposedException.ThrowIf(disposed, this);
        (SequenceKind kind, string scope)[] scopes =
        [
            (SequenceKind.FiscalNumber, string.Empty),
            (SequenceKind.DocumentNumber, string.Empty),
            (SequenceKind.CashMovementNumber, string.Empty),
        ];
        // Starts as granted with zero counts, so a run where every sequence is skipped reports
        // success with nothing issued.
        SequenceBackfillOutcome total = new(SequenceGrantVerdict.Granted, 0, 0);
        foreach ((SequenceKind kind, string scope) in scopes)
        {
            // Only the fiscal sequence is branch-wide with an empty scope, so every other kind
            // listed with an empty scope is skipped. As the list stands, only the fiscal sequence
            // is backfilled.
            if (kind != SequenceKind.FiscalNumber && scope.Length == 0)
                continue;

            SequenceBackfillOutcome step = await sequenceGrants
                .BackfillAsync(BranchUid, kind, scope, cancellationToken).ConfigureAwait(false);
            // A granted step adds its counts to the running total. Any other verdict replaces the
            // total outright, so the returned outcome carries the failing step's verdict and
            // counts, not the sum so far.
            total = step.Verdict == SequenceGrantVerdict.Granted
                ? new(total.Verdict, total.Issued + step.Issued, total.AlreadyHeld + step.AlreadyHeld)
                : step;
            if (total.Verdict != SequenceGrantVerdict.Granted)
                break;
        }

        // The message is fixed; the verdict and counts are fields, never text.
        Diagnostics.Write(
            LogLevel.Info,
            "adapters.lan.discovery",
            "sequence_grant_backfill",
            [
                LogField.Text("verdict", total.Verdict.ToString()),
                LogField.Number("issued", total.Issued),
                LogField.Number("already_held", total.AlreadyHeld),
            ]);
        return total;
    }

    /// <summary>Backfills the grants of one sequence, named by <paramref name="kind"/> and
    /// <paramref name="scope"/>, for this terminal's branch.</summary>
    public Task<SequenceBackfillOutcome> BackfillSequenceGrantsAsync(SequenceKind kind, string scope, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return sequenceGrants.BackfillAsync(BranchUid, kind, scope, cancellationToken);
    }

    /// <summary>Asks for a grant of the sequence named by <paramref name="kind"/> and
    /// <paramref name="scope"/> for this terminal itself, in this terminal's branch.</summary>
    public Task<SequenceGrantOutcome> SequenceGrantForSelfAsync(SequenceKind kind, string scope, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return sequenceGrants.ForSelfAsync(BranchUid, kind, scope, cancellationToken);
    }
}
