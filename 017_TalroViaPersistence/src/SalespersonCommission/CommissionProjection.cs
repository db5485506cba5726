using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Persistence.SalespersonCommission;

/// <summary>One staged commission amount for a staff member, tied to the sale it came from.</summary>
[EditionFeature(Feature.PayrollCalculation)]
internal readonly record struct OpenEntry(
    Guid Uid, Guid StaffUid, int Kind, Guid SaleUid, long AmountE4, DateOnly Day);

/// <summary>A qualifying sale's commission, staged but not yet releasable.</summary>
[EditionFeature(Feature.PayrollCalculation)]
internal readonly record struct HeldEntry(OpenEntry Entry, DateOnly ReadyOn);

/// <summary>
/// Everything the calculation needs, segregated by what happens to each entry.
/// </summary>
/// <remarks>
/// <b>Three buckets and nothing spendable beyond them:</b> payable, held and not recovered.
/// </remarks>
[EditionFeature(Feature.PayrollCalculation)]
internal sealed record CommissionSplit(
    IReadOnlyList<OpenEntry> Payable,
    IReadOnlyList<HeldEntry> Held,
    IReadOnlyList<OpenEntry> NotRecovered,
    DateOnly? LeftOn);
