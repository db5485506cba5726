using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Where "seen" marks are kept: one append-only row per acknowledged alert occurrence.
/// </summary>
[EditionFeature(Feature.BusinessAlerts)]
public interface IAlertAcknowledgementStore
{
    /// <summary>
    /// Records one acknowledgement; true when a new row was written, or when the same alert, subject,
    /// occurrence, actor and count was recorded before a later answer and now takes its time again;
    /// false when it repeats the latest answer.
    /// </summary>
    bool Acknowledge(
        string alertId,
        Guid subjectUid,
        DateOnly occurrence,
        Guid actorUid,
        int countSeen,
        DateTimeOffset atUtc);

    /// <summary>
    /// The latest acknowledgement by <paramref name="actorUid"/> of each alert and subject whose
    /// occurrence is on or after <paramref name="fromDay"/>.
    /// </summary>
    IReadOnlyDictionary<(string AlertId, Guid SubjectUid), (Guid ActorUid, DateTimeOffset AtUtc, int CountSeen)> ReadSince(
        DateOnly fromDay,
        Guid actorUid);
}
