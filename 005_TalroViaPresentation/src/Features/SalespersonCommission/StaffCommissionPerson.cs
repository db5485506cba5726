using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// What the screen reads off a person: whether they are a salesperson, their
/// commission rate in basis points, whether they are archived, and an optional
/// flat award.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.ManualCommission)]
public sealed record StaffCommissionPerson(bool IsSalesperson, int? RateBp, bool IsArchived, long? FlatE4 = null);
