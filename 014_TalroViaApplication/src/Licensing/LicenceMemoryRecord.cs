using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// What a device remembers about its licence, in one record: the pinned business, the first
/// and latest instants seen, the trial and paid tokens, the phone trial and activation marks,
/// the start counters, and the meter reading taken at the last write.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed record LicenceMemoryRecord(
    byte Version,
    Guid? PinnedBusinessUid,
    DateTimeOffset FirstWritten,
    DateTimeOffset LatestSeen,
    byte[]? TrialToken,
    byte[]? PaidToken,
    PhoneTrialMark? PhoneTrial,
    bool PhoneActivation,
    int StartsAfterEnd,
    DateTimeOffset? StartsCountedForEnd,
    int StartsTotal,
    DateTimeOffset SeenAtWrite,
    long TickAtWrite,
    Guid? LogonKeyHash)
{
    /// <summary>Version laid at the front of every body written.</summary>
    public const byte CurrentVersion = 1;

    /// <summary>The largest token, in bytes, a body may hold.</summary>
    public const int MaximumTokenBytes = 1024;

    /// <summary>A brand-new record: the current version, now as every instant, and the given tick.</summary>
    public static LicenceMemoryRecord Empty(DateTimeOffset now, long tick) => new(
        CurrentVersion, PinnedBusinessUid: null, FirstWritten: now, LatestSeen: now,
        TrialToken: null, PaidToken: null, PhoneTrial: null, PhoneActivation: false,
        StartsAfterEnd: 0, StartsCountedForEnd: null, StartsTotal: 0,
        SeenAtWrite: now, TickAtWrite: tick, LogonKeyHash: null);
}
