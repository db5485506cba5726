namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The resource keys the single-sweep quantity fan-out speaks with:
/// one named owner over the confirmation sheet, the one-line outcome, the removal
/// sheet and the document kinds an entry row names itself with, so nothing
/// composes its own words literally in the codebehind.
/// </summary>
public static class VariantFanOutStringKeys
{
    /// <summary>"{Count} new variants are added with {Quantity} pieces each." when the master already stocks pieces, "{Count} new variants are added." when it does not.</summary>
    public static readonly ResourceKey Added = ResourceKey.For("variant_fanout.added");

    /// <summary>"There is already a variant for every combination." - nothing to add, so nothing to confirm.</summary>
    public static readonly ResourceKey Already = ResourceKey.For("variant_fanout.already");

    /// <summary>"All of them have arrived." - the already-stocked rows of an order separated from its empty ones.</summary>
    public static readonly ResourceKey AllThere = ResourceKey.For("variant_fanout.all_there");

    /// <summary>"{Count} have been archived" - the variants a fan-out could not still deliver.</summary>
    public static readonly ResourceKey Archived = ResourceKey.For("variant_fanout.archived");

    /// <summary>"Every one of those variants is archived - nothing here could be added." - the archived-only answer.</summary>
    public static readonly ResourceKey NoneActive = ResourceKey.For("variant_fanout.none_active");

    /// <summary>"Yours already has {Count} left" - the already-stocked rows of an order separated from its empty ones, whose lines a uniform quantity would never have reached.</summary>
    public static readonly ResourceKey Left = ResourceKey.For("variant_fanout.left");

    /// <summary>"{Quantity} pieces into each of these" - the quantity control's visible words beside the box itself.</summary>
    public static readonly ResourceKey QuantityBeside = ResourceKey.For("variant_fanout.quantity_beside");

    /// <summary>"Order of {Places}" - a selectable option's description when stock has been received but the purchase document has not reached Books yet.</summary>
    public static readonly ResourceKey DocumentOrder = ResourceKey.For("variant_fanout.document.order");

    /// <summary>"Purchase batch of {Places}" - a selectable option's description when this device posted the batch itself.</summary>
    public static readonly ResourceKey DocumentPurchase = ResourceKey.For("variant_fanout.document.purchase");

    /// <summary>"Stock count of {Places}" - a selectable option's description for a stock count or a spot adjustment.</summary>
    public static readonly ResourceKey DocumentAdjustment = ResourceKey.For("variant_fanout.document.adjustment");

    /// <summary>"Delivery of {Places}" - a selectable option's description when the stock arrived from another device.</summary>
    public static readonly ResourceKey DocumentDelivery = ResourceKey.For("variant_fanout.document.delivery");

    /// <summary>"the device you are on" - the fallback place when that method's own named place is not actually read.</summary>
    public static readonly ResourceKey DeviceHere = ResourceKey.For("variant_fanout.device_here");

    /// <summary>"not on the order" - the reason a row is greyed.</summary>
    public static readonly ResourceKey NotOnOrder = ResourceKey.For("variant_fanout.not_on_order");

    /// <summary>"Not amongst them." - the reason a greyed row gives when even the fallback cannot be offered either.</summary>
    public static readonly ResourceKey NoQuantity = ResourceKey.For("variant_fanout.no_quantity");

    /// <summary>"Remove the empty combinations only" - this section's own removal, the default.</summary>
    public static readonly ResourceKey RemoveEmpty = ResourceKey.For("variant_fanout.remove_empty");

    /// <summary>"Removed" - the outcome's phrase once removal actually completed.</summary>
    public static readonly ResourceKey Removed = ResourceKey.For("variant_fanout.removed");

    /// <summary>"not stocked" - the reason a fan-out row cannot be confirmed.</summary>
    public static readonly ResourceKey NotStocked = ResourceKey.For("variant_fanout.not_stocked");

    /// <summary>"Not read yet - leave empty, or name one source the device reads." - the readings-not-yet-loaded case.</summary>
    public static readonly ResourceKey NotRead = ResourceKey.For("variant_fanout.not_read");
}
