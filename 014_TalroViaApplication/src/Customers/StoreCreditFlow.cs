using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// One issue the shop can still take back: what it counted and what is left of it.
/// </summary>
public sealed record StoreCreditVoucherUse(
    Guid IssueUid,
    string Number,
    Money Issued,
    Money Redeemed,
    Money Left,
    DateOnly? LastDay);

/// <summary>
/// One issue of one customer at a point in time: what it counted as and what is still on it.
/// </summary>
public sealed record StoreCreditVoucherBalance(
    Guid IssueUid,
    Guid HolderUid,
    string DocumentNumber,
    Money Issued,
    Money Left,
    DateTimeOffset? ExpiresAtUtc)
{
    /// <summary>True when there is something on it AND it has not run out.</summary>
    public bool IsSpendableAt(DateTimeOffset now) =>
        Left.ScaledUnits > 0 && (ExpiresAtUtc is null || ExpiresAtUtc.Value > now);
}

/// <summary>
/// The expiry choice handed to <see cref="CustomerWorkflow.IssueStoreCreditAsync"/>: a kind, and —
/// only for <see cref="StoreCreditExpiryKind.OnDate"/> — the day. The window is counted from the
/// SHOP's day, never the server's, so a voucher gets the same length wherever the server happens to be.
/// </summary>
public readonly record struct StoreCreditExpiry(StoreCreditExpiryKind Kind, DateOnly? Date = null)
{
    /// <summary>No expiry — the voucher never runs out.</summary>
    public static StoreCreditExpiry None { get; } = new(StoreCreditExpiryKind.None);

    /// <summary>Every fixed window, in order — without "until a date", which has no date to stop at
    /// and no identifier.</summary>
    public static IReadOnlyList<StoreCreditExpiryKind> DefaultChoices { get; } =
    [
        StoreCreditExpiryKind.None,
        StoreCreditExpiryKind.OneWeek,
        StoreCreditExpiryKind.TwoWeeks,
        StoreCreditExpiryKind.OneMonth,
        StoreCreditExpiryKind.ThreeMonths,
        StoreCreditExpiryKind.SixMonths,
        StoreCreditExpiryKind.OneYear
    ];

    /// <summary>The same windows plus <see cref="StoreCreditExpiryKind.OnDate"/>.</summary>
    public static IReadOnlyList<StoreCreditExpiryKind> IssueChoices { get; } = [.. DefaultChoices, StoreCreditExpiryKind.OnDate];

    /// <summary>The one identifier spelling of the fixed windows, so "two weeks" cannot close one
    /// place on a date and the other on another. "Until a set date" is deliberately no identifier.</summary>
    public string Token => TokenOf(Kind);

    /// <summary>The identifier spelling of a fixed window.</summary>
    public static string TokenOf(StoreCreditExpiryKind kind) => kind switch
    {
        StoreCreditExpiryKind.None => "none",
        StoreCreditExpiryKind.OneWeek => "1w",
        StoreCreditExpiryKind.TwoWeeks => "2w",
        StoreCreditExpiryKind.OneMonth => "1m",
        StoreCreditExpiryKind.ThreeMonths => "3m",
        StoreCreditExpiryKind.SixMonths => "6m",
        StoreCreditExpiryKind.OneYear => "1y",
        _ => string.Empty
    };

    /// <summary>The identifier spellings a transport should advertise — the complete set a request
    /// may name. "Until a set date" is deliberately absent.</summary>
    public static IReadOnlyList<string> Tokens { get; } =
        [.. DefaultChoices.Select(TokenOf)];

    /// <summary>The window called <paramref name="token"/>, or <see cref="None"/> for anything this
    /// build does not know.</summary>
    public static StoreCreditExpiry FromToken(string token)
    {
        // Only DefaultChoices is searched, so OnDate can never come from a token; its TokenOf
        // result is the empty string, which matches nothing here.
        foreach (StoreCreditExpiryKind candidate in DefaultChoices)
        {
            // Ordinal comparison, so "1W" or " 1w" does not match and falls through to None rather
            // than to a window.
            if (string.Equals(TokenOf(candidate), token, StringComparison.Ordinal))
            {
                return new StoreCreditExpiry(candidate);
            }
        }

        // An unknown or empty token yields no expiry rather than an error, so a request naming a
        // window this build lacks issues a voucher that never runs out.
        return None;
    }

    /// <summary>The last business day the deal covers, counted from <paramref name="saleDay"/> — the
    /// SHOP's day the credit is taken, never the customer's. Null for both no-limit cases.</summary>
    public DateOnly? LastDay(DateOnly saleDay) => Kind switch
    {
        StoreCreditExpiryKind.OneWeek => saleDay.AddDays(7),
        StoreCreditExpiryKind.TwoWeeks => saleDay.AddDays(14),
        StoreCreditExpiryKind.OneMonth => saleDay.AddMonths(1),
        StoreCreditExpiryKind.ThreeMonths => saleDay.AddMonths(3),
        StoreCreditExpiryKind.SixMonths => saleDay.AddMonths(6),
        StoreCreditExpiryKind.OneYear => saleDay.AddYears(1),
        StoreCreditExpiryKind.OnDate => Date,
        _ => null
    };

    /// <summary>True unless the kind is a chosen date that is missing or already in the past.</summary>
    public bool IsValidFor(DateOnly saleDay) =>
        Kind != StoreCreditExpiryKind.OnDate || (Date is { } day && day >= saleDay);

    /// <summary>
    /// The end of the voucher's window, from a day the SHOP's clock supplied: the end of
    /// <see cref="LastDay"/> in the shop's timezone, already in UTC.
    /// Null for both no-limit cases.
    /// </summary>
    public DateTimeOffset? ExpiresAt(DateOnly saleDay, BusinessDayCalendar calendar)
    {
        // Checked before LastDay, so a null calendar throws even for the no-limit kinds that would
        // return null.
        ArgumentNullException.ThrowIfNull(calendar);
        // The stored instant is the exclusive end of the last business day, so the voucher stays
        // spendable through that whole shop day; IsSpendableAt compares with a strict greater-than
        // against this bound.
        return LastDay(saleDay) is { } last ? calendar.Bounds(last).EndUtcExclusive : null;
    }
}

/// <summary>
/// What <see cref="CustomerWorkflow.RefundForCustomerAsync"/> decided and did.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public readonly record struct CustomerRefundOutcome(
    CustomerRefundVerdict Verdict,
    Guid Uid,
    string DocumentNumber,
    Money Amount,
    Money Limit,
    LedgerBalance Balance,
    bool Replayed = false,
    Guid CustomerUid = default);
