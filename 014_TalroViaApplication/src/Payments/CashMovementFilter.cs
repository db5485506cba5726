using TalroVia.Core.Time;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// What the cash trail is narrowed to before it is read. Every dimension is optional, so one
/// value serves both the older tills card (today, that till) and a manager's whole-branch trail
/// over a chosen business day.
/// </summary>
public readonly record struct CashMovementFilter(
    Guid? SessionUid,
    Guid? RegisterUid,
    Guid? UserUid,
    CashDirection? Direction,
    DateTimeOffset? FromUtc,
    DateTimeOffset? ToUtcExclusive,
    int Limit)
{
    /// <summary>Every supplied dimension verbatim and the whole history when none is given.</summary>
    /// <remarks>
    /// Scoping is decided by the caller through <c>ViewCashMovementsOperation</c> /
    /// <c>ViewOtherTillMovementsOperation</c>; this record only carries the request.
    /// </remarks>
    public static CashMovementFilter Everything(int limit) => new(null, null, null, null, null, null, limit);

    /// <summary>The movements one counted session accumulated, paid-ins and paid-outs alike.</summary>
    public static CashMovementFilter ForOneSession(Guid sessionUid, int limit) =>
        new(sessionUid, null, null, null, null, null, limit);

    /// <summary>The movements whose business day falls between two business dates.</summary>
    /// <remarks>
    /// Bounded on the business day, never on local midnight: a movement logged at 23:40 stays on
    /// the day it was counted even once UTC has rolled over.
    /// </remarks>
    public static CashMovementFilter Between(BusinessDayCalendar calendar, DateOnly first, DateOnly last, int limit)
    {
        // A null calendar would otherwise fail inside Bounds with a less useful error.
        ArgumentNullException.ThrowIfNull(calendar);
        // The returned end is exclusive, so a single day (first == last) still yields a non-empty
        // range that ends where the next business day starts.
        var range = calendar.Bounds(first, last);
        return new CashMovementFilter(null, null, null, null, range.StartUtc, range.EndUtcExclusive, limit);
    }

    /// <summary>The same filter further narrowed to one till, one person or one direction.</summary>
    public CashMovementFilter NarrowedTo(Guid? registerUid, Guid? userUid, CashDirection? direction) =>
        this with { RegisterUid = registerUid, UserUid = userUid, Direction = direction };
}
