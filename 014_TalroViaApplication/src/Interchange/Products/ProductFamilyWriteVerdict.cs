using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What a family write produced. NotPermitted is a person rather than a rule, and ProductLimitReached
/// is a rule: holding the product-add permission does not buy a product past the shop's product limit,
/// and the limit is the one that decides what may be added when the computer is offline.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductFamilyWriteVerdict
{
    /// <summary>
    /// The family was saved.
    /// </summary>
    Written = 1,
    /// <summary>
    /// The write was refused by a rule.
    /// </summary>
    Refused = 2,
    /// <summary>
    /// The user lacks permission to make this write.
    /// </summary>
    NotPermitted = 3,
    /// <summary>
    /// Adding the product would go past the shop's product limit.
    /// </summary>
    ProductLimitReached = 4,

    /// <summary>A unit, a category, a brand or a tax group this write created, but the save reported a clash this write did not make — another computer's record took a name this one chose. The write was refused and nothing reached the family, so asking again finds the record that is there.</summary>
    Conflict = 5
}
