namespace TalroVia.Application.Sync;

using TalroVia.Core.Editions;

/// <summary>One detected sync incident, before the ledger stamps it.</summary>
/// <remarks>
/// Records rather than the audit entities: a detector emits these synchronously without
/// touching the store, and the separation keeps the detectors honest — they describe what
/// was seen, not how it is recorded, and the loop-prevention contract (forward a build
/// error, apply a divergence anyway) stays testable without a physical store.
/// </remarks>
[EditionFeature(Feature.SyncRealTime)]
public sealed record SyncIncident(
    SyncIncidentKind Kind,
    SyncIncidentReason Reason,
    int PeerDeviceOrdinal,
    Guid? EntityUid,
    long DetectedAtUtc);

/// <summary>A persisted incident as the dashboard reads it.</summary>
[EditionFeature(Feature.SyncRealTime)]
public sealed record SyncIncidentRow(
    Guid Uid,
    SyncIncidentKind Kind,
    SyncIncidentReason Reason,
    int PeerDeviceOrdinal,
    Guid? EntityUid,
    long DetectedAtUtc);

/// <summary>Outcome of writing the local log bundle.</summary>
[EditionFeature(Feature.SyncRealTime)]
public readonly record struct SyncLogExportResult(
    SyncLogExportVerdict Verdict, string Path, int Lines);
