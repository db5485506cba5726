using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Time;

namespace TalroVia.Sync;

/// <summary>Writes one sync attempt's start and end to the log, and nothing else.</summary>
/// <remarks>
/// Every record of an attempt carries that attempt's correlation id, so its lines group together without any caller having to thread an id around.
/// Elapsed time is measured on the monotonic clock and never the calendar one, because a clock moving mid attempt would otherwise record an attempt that lasted negative time. When it cannot be measured the duration is written as -1.
/// </remarks>
public sealed class SyncJournal
{
    /// <summary>The log area every sync attempt writes under</summary>
    public const string LogArea = "sync";

    /// <summary>Where lines go</summary>
    private readonly ILog log;

    /// <summary>Issues the correlation id that ties one attempt's lines together.</summary>
    private readonly IIdGenerator ids;

    /// <summary>Measures how long an attempt took, on the monotonic clock so wall time adjustments cannot make it negative.</summary>
    private readonly IClock clock;

    public SyncJournal(ILog log, IIdGenerator ids, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        this.log = log;
        this.ids = ids;
        this.clock = clock;
    }

    /// <summary>Opens one attempt, writes that it begins, and returns the handle that closes it.</summary>
    /// <param name="peerOrdinal">The acting device's ordinal</param>
    /// <param name="trigger">What the engine saw that caused the attempt.</param>
    public SyncAttempt Begin(int peerOrdinal, string trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        // A fresh correlation id per attempt; Finish reuses it from the handle instead of issuing
        // another.
        CorrelationId correlation = CorrelationId.Next(ids);
        log.Correlate(correlation).Write(LogLevel.Info, LogArea, "sync_attempt_started",
        [
            LogField.Number("peer_ordinal", peerOrdinal),
            LogField.Text("trigger", trigger),
        ]);
        // The start reading is taken after the start line is written, so logging time is not
        // counted in the duration.
        return new SyncAttempt(correlation, clock.Monotonic, peerOrdinal);
    }

    /// <summary>Writes that the attempt ended, how many rows moved each way, how long it took, and what it failed over if it failed.</summary>
    public void Finish(SyncAttempt attempt, SyncAttemptOutcome outcome)
    {
        // Since may give no value, in which case the duration is written as -1 rather than
        // guessed.
        TimeSpan? elapsed = clock.Monotonic.Since(attempt.StartedAt);
        // Any non-null error, even an empty one, logs the finish as a warning.
        log.Correlate(attempt.Correlation).Write(outcome.Error is null ? LogLevel.Info : LogLevel.Warning, LogArea, "sync_attempt_finished",
        [
            LogField.Number("peer_ordinal", attempt.PeerOrdinal),
            LogField.Number("sent", outcome.ItemsSent),
            LogField.Number("received", outcome.ItemsReceived),
            LogField.Number("conflicts", outcome.Conflicts),
            LogField.Number("duration_ms", elapsed is { } time ? (long)time.TotalMilliseconds : -1),
            LogField.Text("error", outcome.Error ?? string.Empty),
        ]);
    }
}

/// <summary>What one attempt was given, carried from "Begin" to its "Finish".</summary>
/// <remarks>Exists so the engine starts and finishes an attempt by name rather than by remembering to line the two calls up.</remarks>
/// <param name="Correlation">The id every line of the attempt carries</param>
/// <param name="StartedAt">A monotonic reading, so wall time moving mid attempt cannot make it negative</param>
/// <param name="PeerOrdinal">The acting device's ordinal</param>
public readonly record struct SyncAttempt(CorrelationId Correlation, MonotonicReading StartedAt, int PeerOrdinal);

/// <summary>
/// What one attempt came to, carried to its end.
/// </summary>
/// <param name="Error">"null" is success; otherwise the failure, which is logged as a warning.</param>
public readonly record struct SyncAttemptOutcome(long ItemsSent, long ItemsReceived, long Conflicts, string? Error);
