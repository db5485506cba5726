using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// What came of the attempt, for the one place that turns it into a response.
/// </summary>
public sealed record FinalisationResult(
    FinalisationOutcome Outcome,
    Guid DocumentUid,
    // Empty on a refusal: no document came into being, so there is no number to report.
    string BusinessNumber,
    DateOnly BusinessDay,
    DateTimeOffset OccurredAtUtc,
    FinalisationRefusal? Refusal
);
