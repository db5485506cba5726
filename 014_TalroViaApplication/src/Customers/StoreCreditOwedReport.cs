using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>One customer with store credit out on their name, at the instant read.</summary>
[EditionFeature(Feature.GiftCards)]
public sealed record StoreCreditOwedRow(
    Guid CustomerUid,
    string Name,
    string? Phone,
    Money Redeemable,
    DateTimeOffset? SoonestExpiry,
    Money Expired)
{
    /// <summary>The whole of what is out on them — live and lapsed together.</summary>
    public Money Total => Redeemable + Expired;
}

/// <summary>The instant read: the store-credit liability made visible, plus how much of it has lapsed.</summary>
[EditionFeature(Feature.GiftCards)]
public sealed record StoreCreditOwedReport(
    IReadOnlyList<StoreCreditOwedRow> Rows,
    Money OwedInTotal,
    Money ExpiredInTotal,
    int Customers);
