using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The four groups the numbers are set in -- what the editor lists in, and where an unrecognised group lands.
/// </summary>
/// <remarks>
/// The ordinals match the editor's indices and nothing else reads this from here; the four screens that name a group
/// read the one constant each one resolves to, because a literal there is how they would drift. The ordinals also match
/// the enumeration's YAML order and ScreenCatalog.yaml, and each screen's own test carries all of it.
/// </remarks>
[EditionFeature(Feature.NumberingEditor)]
public enum NumberingGroup
{
    /// <summary>
    /// The values are the editor's list indices. Reorder them only together with the editor and
    /// ScreenCatalog.yaml.
    /// </summary>
    Selling = 0,
    Buying = 1,
    MoneyAndStock = 2,
    StaffAndTill = 3
}
