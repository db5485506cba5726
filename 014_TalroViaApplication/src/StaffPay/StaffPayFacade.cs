using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Replayed marks a repeated request answered from the earlier outcome rather than a fresh write.
/// </summary>
[EditionFeature(Feature.StaffPayCore)]
public sealed record MarkManyResult(bool Replayed, IReadOnlyList<MarkedPerson> Marked);

// ── punches ─────────────────────────────────────────────────────────────────

[EditionFeature(Feature.StaffPayCore)]
public sealed record PunchWrite(int Slot, PunchKind Kind, int? Minute);

/// <summary>
///   <para>The day's punches. An empty Punches writes none for the pair, which is what discarding the day means.</para>
///   <para>The actor rides the command: the order says who is acting, and the re-read fallback uses that same one.</para>
/// </summary>
[EditionFeature(Feature.StaffPayCore)]
public sealed record PunchesWrite(Guid StaffUid, DateOnly Day, IReadOnlyList<PunchWrite> Punches, bool AfterTheDay,
    Guid ActorUid, Guid RequestKey);

/// <summary>
/// Written counts the punches stored for the day and can be zero when an empty list discards the
/// day, so FirstUid is read only with a nonzero count.
/// </summary>
[EditionFeature(Feature.StaffPayCore)]
public sealed record PunchesWriteResult(WriteStep Step, int Written, Guid FirstUid);

// ── basis ───────────────────────────────────────── 

/// <summary>
///   <para>The actor rides the command: the order says who is acting, and the re-read fallback uses that same one.</para>
/// </summary>
[EditionFeature(Feature.StaffPayCore)]
public sealed record BasisWrite(Guid StaffUid, string StaffName, DateOnly EffectiveFrom, PayBasisKind Kind,
    Money Amount, Guid ActorUid, Guid RequestKey);

/// <summary>
/// Previous carries the basis this write replaced, if any, so the caller can report what was
/// superseded; it is nullable because a first basis for the person replaces nothing.
/// </summary>
[EditionFeature(Feature.StaffPayCore)]
public sealed record BasisWriteResult(WriteStep Step, Guid Uid, PayBasisRecord? Previous);
