using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>
/// A not-yet-used coupon struck off from the "Kupon toko" tab, with the reason why.
/// <see cref="ExpectedLeft"/> is what the row showed so far. IssueUid is a giving-away row.
/// </summary>
[EditionFeature(Feature.CustomerFidelity)]
public readonly record struct RevokeStoreCreditVoucher(
    Guid IssueUid,
    string Reason,
    Money ExpectedLeft);
