using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Navigation;

/// <summary>What a navigation to the labels foundation is asking for.
/// Carries a short collection of Guids, no image or file payload crosses
/// navigation.
///
/// The router carries no query parameters at all, so an intent is always an
/// in-process value, never exposed in a URL.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsIntent(
    BarcodeLabelsIntentKind Kind,
    IReadOnlyList<Guid> ProductUids,
    Guid? DocumentUid = null,
    Guid? DesignUid = null,
    Guid? PromotionUid = null,
    IReadOnlyList<Guid>? SerialUids = null)
{
    /// <summary>Which of the two labels pages this intent is for, derived
    /// rather than carried: the receiving page decides that, not the caller.</summary>
    public NavigationDestination Page => Kind is BarcodeLabelsIntentKind.OpenDesigns
        or BarcodeLabelsIntentKind.NewDesign
        or BarcodeLabelsIntentKind.EditDesign
        ? NavigationDestination.ProductsBarcodeDesigns
        : NavigationDestination.ProductsBarcodeLabels;

    /// <summary>Just navigate to the printing foundation, no product prefill.</summary>
    public static BarcodeLabelsIntent Print() => new(
        BarcodeLabelsIntentKind.OpenPrint, ProductUids: Array.Empty<Guid>());

    /// <summary>Queue `productUids` for the printing foundation.</summary>
    public static BarcodeLabelsIntent Products(IReadOnlyList<Guid> productUids) => new(
        BarcodeLabelsIntentKind.PrintProducts, productUids);

    /// <summary>Print a posted goods-received document's unprinted/remaining
    /// labels (goods-received caller).</summary>
    public static BarcodeLabelsIntent GoodsReceived(Guid receiptUid) => new(
        BarcodeLabelsIntentKind.PrintGoodsReceived, ProductUids: Array.Empty<Guid>(),
        DocumentUid: receiptUid);

    /// <summary>Print completed-count remainder labels (stock-count caller).</summary>
    public static BarcodeLabelsIntent Count(Guid countUid) => new(
        BarcodeLabelsIntentKind.PrintCount, ProductUids: Array.Empty<Guid>(),
        DocumentUid: countUid);

    /// <summary>Queue selected serial-tracked device uids; an in-process value,
    /// exactly like <see cref="Products"/>.</summary>
    public static BarcodeLabelsIntent Devices(IReadOnlyList<Guid> serialUids) => new(
        BarcodeLabelsIntentKind.PrintDevices, ProductUids: Array.Empty<Guid>(),
        SerialUids: serialUids);

    /// <summary>Queue a promotion's lines (promotion caller).</summary>
    public static BarcodeLabelsIntent Promotion(Guid promotionUid) => new(
        BarcodeLabelsIntentKind.PrintPromotion, ProductUids: Array.Empty<Guid>(),
        PromotionUid: promotionUid);

    /// <summary>Just navigate to the designs foundation, nothing preselected.</summary>
    public static BarcodeLabelsIntent Designs() => new(
        BarcodeLabelsIntentKind.OpenDesigns, ProductUids: Array.Empty<Guid>());

    /// <summary>Open the designs foundation already in a new-design edit state.</summary>
    public static BarcodeLabelsIntent NewDesign() => new(
        BarcodeLabelsIntentKind.NewDesign, ProductUids: Array.Empty<Guid>());

    /// <summary>Open the designs foundation already editing an existing design.</summary>
    public static BarcodeLabelsIntent EditDesign(Guid designUid) => new(
        BarcodeLabelsIntentKind.EditDesign, ProductUids: Array.Empty<Guid>(),
        DesignUid: designUid);
}
