using TalroVia.Application.Sales;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// A <see cref="ISaleFinalisation"/> that tells the replication service a sale just
/// wrote new documents.
/// </summary>
/// <remarks>Lives here for the only reason any decorator here does: it has to see both edges.</remarks>
[EditionFeature(Feature.NetworkCoordination)]
public sealed class NudgingSaleFinalisation : ISaleFinalisation
{
    private readonly ISaleFinalisation inner;
    private readonly BranchNudgeEmitter emitter;

    /// <exception cref="ArgumentNullException">A required argument is <see langword="null"/>.</exception>
    public NudgingSaleFinalisation(ISaleFinalisation inner, BranchNudgeEmitter emitter)
    {
        // The decorator only forwards, so without an inner finalisation it has nothing to wrap;
        // failing here keeps a misconfigured composition from surfacing later as a sale that
        // finalises nowhere.
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.emitter = emitter ?? throw new ArgumentNullException(nameof(emitter));
    }

    /// <inheritdoc />
    public async Task<SaleFinalisationResult> FinaliseAsync(
        SaleDraft draft,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        // The inner call runs first and its result is returned unchanged; if it throws, no nudge
        // is sent, so a failed sale never rings the doorbell.
        var result = await inner.FinaliseAsync(draft, userUid, cancellationToken).ConfigureAwait(false);

        // A document was written, so the queues are non-empty. Everything stored from here on
        // is caught by the next ordinary pull (at most a poll interval away), which is the whole
        // contract: a nudge that failed to land must cost nothing but that wait.
        if (result.HasDocument)
        {
            // Called only when the result carries a document; a finalisation that wrote nothing
            // leaves the replication service to its ordinary poll.
            emitter.DocumentLanded();
        }

        return result;
    }
}
