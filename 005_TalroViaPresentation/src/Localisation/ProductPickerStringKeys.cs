namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the products list's find-a-product picker - the composite component made
/// out of the shared primitive (<c>ProductPicker</c>), so the list's one DESTRUCTIVE
/// action, archiving, hides behind a deliberate gesture instead of sitting on every row.
/// The track placeholder and dropdown
/// entries ride <c>ProductSearchStringKeys.TrackN</c>, the search every surface shares.
/// English stays the last-resort fallback, in the resource strings file.
///
/// Every key here is the word <c>component.product_picker.*</c> - the group is verified
/// pairwise-disjoint by the suite, and the picker is not an inline form's word, so it
/// does not ride <c>forms.*</c>.
/// </summary>
public static class ProductPickerStringKeys
{
    /// <summary>"Find a product to act on..." - the placeholder before a product is chosen.</summary>
    public static readonly ResourceKey Placeholder = ResourceKey.For("component.product_picker.placeholder");

    /// <summary>"Change" - the one button on a chosen, enabled pill.</summary>
    public static readonly ResourceKey Clear = ResourceKey.For("component.product_picker.clear");

    /// <summary>"Find a product" - the region's own accessibility name, a word by itself.</summary>
    public static readonly ResourceKey Region = ResourceKey.For("component.product_picker.region");

    /// <summary>"No products match {0}" - a query that found nothing. {0} is the text the folk typed.</summary>
    public static readonly ResourceKey NoMatch = ResourceKey.For("component.product_picker.no_match");

    /// <summary>"Your account cannot see products" - a device whose grants do not reach {0}.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("component.product_picker.refused");

    /// <summary>"Products could not be searched" - the fault wording, closing with the retry button.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("component.product_picker.failed");

    /// <summary>"+{0} more - keep typing to narrow them down" - past the one-page cap.</summary>
    public static readonly ResourceKey More = ResourceKey.For("component.product_picker.more");

    /// <summary>"archived" - the one row a caller may have to choose, named on its own line.</summary>
    public static readonly ResourceKey Archived = ResourceKey.For("component.product_picker.archived");

    /// <summary>"Adds" - the chips line's own label, where a current's contents ride the picker.</summary>
    public static readonly ResourceKey Adds = ResourceKey.For("component.product_picker.adds");

    /// <summary>"Chooses" - the chips line's own label, where the picker returns a product.</summary>
    public static readonly ResourceKey Chooses = ResourceKey.For("component.product_picker.chooses");

    /// <summary>"{0} products" - a current holding more than one, the first named after it.</summary>
    public static readonly ResourceKey AddsCount = ResourceKey.For("component.product_picker.adds_count");

    /// <summary>"one product" - the summary's own word for a current's one reference.</summary>
    public static readonly ResourceKey AddsNone = ResourceKey.For("component.product_picker.adds_none");

    /// <summary>" · " - the chips' own separator.</summary>
    public static readonly ResourceKey AddsSeparator = ResourceKey.For("component.product_picker.adds_separator");

    /// <summary>"+{0} more" - past the visible one-and-summary pair.</summary>
    public static readonly ResourceKey AddsMore = ResourceKey.For("component.product_picker.adds_more");

    /// <summary>"On hand" - the place-scoped quantity line's own label.</summary>
    public static readonly ResourceKey OnHand = ResourceKey.For("component.product_picker.on_hand");
}
