using TalroVia.Core.Time;

namespace TalroVia.Application.Payments;

/// <summary>
/// The query the register screen pages through.
///
/// <para>
/// The UTC bounds are built by <c>BusinessDayCalendar.Bounds</c> from dates chosen <i>in the shop's
/// calendar</i>, so the range of days is this module's to say and the store's to apply.
/// </para>
/// </summary>
public readonly record struct RegisterSessionFilter(
    Guid RegisterUid,
    Guid? ClosedByUid,
    DateTimeOffset? FromUtc,
    DateTimeOffset? ToUtcExclusive,
    int Limit)
{
    /// <summary>
    /// No closer and no date bounds: every session of the register, up to the limit.
    /// </summary>
    public static RegisterSessionFilter ForOneRegister(Guid registerUid, int limit)
        => new(registerUid, null, null, null, limit);

    public static RegisterSessionFilter Between(
        BusinessDayCalendar calendar, DateOnly first, DateOnly last, Guid registerUid, int limit)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        // The calendar turns the shop-local first and last days into UTC. The end bound is
        // exclusive, so the whole of the last business day is included.
        var bounds = calendar.Bounds(first, last);
        return new RegisterSessionFilter(registerUid, null, bounds.StartUtc, bounds.EndUtcExclusive, limit);
    }

    /// <summary>Narrows to the sessions one user closed.</summary>
    public RegisterSessionFilter ClosedBy(Guid? userUid) => this with { ClosedByUid = userUid };
}
