using System;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The seal recorded for a datastore: the business it belongs to, where the seal came
/// from, and when it was recorded and sealed.
/// </summary>
/// <param name="BusinessId">
/// The business identity the seal is for, or null while it is not yet known.
/// </param>
public sealed record DatastoreSeal(
    Guid? BusinessId,
    DatastoreSealSource Source,
    DateTimeOffset RecordedAtUtc,
    DateTimeOffset? SealedAtUtc)
{
    /// <summary>True while the business id is still unknown.</summary>
    public bool IsPending => BusinessId is null;
}
