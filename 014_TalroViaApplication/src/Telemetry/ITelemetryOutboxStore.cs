namespace TalroVia.Application.Telemetry;

/// <summary>
/// One row of the event outbox, as the shipper claims it. <see cref="PayloadJson" /> is the event,
/// verbatim — it was serialised once, at capture, and is not re-encoded on the way out.
/// </summary>
/// <param name="EventId">The event's id.</param>
/// <param name="PayloadJson">The serialised event body, sent verbatim.</param>
/// <param name="OccurredAtUtc">When the till recorded it, in UTC.</param>
/// <param name="Attempts">How many times shipping has been tried.</param>
/// <param name="NextEligibleAt">The quarantine gate: a row that failed is not retried until this passes.</param>
/// <param name="ExpiresAt">After this the row is dropped unshipped.</param>
public sealed record TelemetryEventOutboxItem(
    Guid EventId,
    CloudTelemetryEventType EventType,
    string PayloadJson,
    DateTimeOffset OccurredAtUtc,
    int Attempts,
    DateTimeOffset NextEligibleAt,
    DateTimeOffset ExpiresAt);

/// <summary>
/// One analytics batch's worth of records, as the shipper fetches it. The batch stays one raw-JSON
/// blob, so <see cref="BodyJson" /> is re-sent unchanged on every attempt.
/// </summary>
/// <param name="BatchId">The batch's own id.</param>
/// <param name="RecordIds">The records this batch covers.</param>
/// <param name="NextEligibleAt">The quarantine gate: a batch that failed is not retried until this passes.</param>
/// <param name="ExpiresAt">After this the batch is dropped unshipped.</param>
/// <param name="Attempts">How many times shipping has been tried.</param>
public sealed record TelemetryAnalyticsBatch(
    Guid BatchId,
    string BodyJson,
    IReadOnlyList<Guid> RecordIds,
    int Attempts,
    DateTimeOffset NextEligibleAt,
    DateTimeOffset ExpiresAt);
