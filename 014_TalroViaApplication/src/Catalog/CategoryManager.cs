namespace TalroVia.Application.Catalog;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

/// <summary>
/// The outcome of a catalog group operation, with the number of products it concerned.
/// </summary>
public readonly record struct CatalogGroupOutcome(CatalogGroupVerdict Verdict, Guid Uid, int ProductCount = 0);

/// <summary>
/// A category's tax override, distinguishing three situations a plain nullable could not say apart: leave
/// the category's tax alone (<see cref="CategoryEdit.TaxGroup"/> null), return it to the tenant default,
/// or name a specific group.
/// </summary>
public readonly record struct CategoryTaxGroup(Guid? Uid);

/// <summary>
/// One category's edit as the boundary carries it, whole rather than per field so the audit records the
/// names either side rather than a generic "category changed".
///
/// <see cref="TaxGroup"/> is tri-state: null leaves the category's tax alone, no value returns it to the
/// tenant default, and a value names a specific group.
/// </summary>
public readonly record struct CategoryEdit(
    Guid Uid, string Name, string NameUrdu, Guid? ParentUid, string Colour, int DisplayOrder,
    CategoryExpiryDefaults? Expiry = null, CategoryTaxGroup? TaxGroup = null);
