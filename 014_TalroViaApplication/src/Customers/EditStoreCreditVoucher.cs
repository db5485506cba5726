using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>
/// The holder and the expiry of a not-yet-used coupon, fixed from the "Kupon toko" tab,
/// with a note and the reason. <see cref="IssueUid"/> is a giving-away row.
/// </summary>
[EditionFeature(Feature.CustomerFidelity)]
public readonly record struct EditStoreCreditVoucher(
    Guid IssueUid,
    Guid HolderUid,
    DateTimeOffset? ExpiresAtUtc,
    string Note,
    string Reason);
