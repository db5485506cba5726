using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>The durable form of "seen", and what a read-back returns.</summary>
[EditionFeature(Feature.OmnichannelSync)]
public readonly record struct AlertAcknowledgement(
    string AlertId,
    Guid SubjectUid,
    DateOnly Occurrence,
    Guid AcknowledgedBy,
    DateTimeOffset AcknowledgedAtUtc,
    bool WasFirst,
    int CountSeen = 0);
