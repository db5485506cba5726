using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// The goods-received page's words in the active language: the key legend labels, the
/// guard refusals, the save verdicts, the lot/expiry line and the void verdicts.
/// </summary>
public static class GoodsReceivedText
{
    /// <summary>The word bound to <paramref name="key"/>'s value in the active language.</summary>
    public static string Say(
        ILocaliser localiser,
        ResourceKey key,
        params (string Name, string Text)[] values)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // With no values the plain lookup is used; names are compared ordinally, and a repeated
        // name makes ToDictionary throw.
        return values.Length is 0
            ? localiser.Text(key)
            : localiser.Text(key, values.ToDictionary(pair => pair.Name, pair => pair.Text, StringComparer.Ordinal));
    }

    /// <summary>
    /// The keymap legend's labels in the active language: the page's labels, overlaid
    /// with <paramref name="keys"/>'s own labels for the scan, find, new and save actions.
    /// </summary>
    public static Dictionary<string, string> Words(ILocaliser localiser, PageKeys keys)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(keys);
        // Every page label is filled in first so the legend has a word for each key even where the
        // keymap binds no action to it.
        var words = GoodsReceivedStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        // Keymap labels overwrite the page's words for scan, find, new and save; any other action
        // leaves the page's word as it is.
        foreach (var use in keys.Uses)
            if (use switch
            {
                SalesCommand.ReceiveScan => "key_scan",
                SalesCommand.PageFind => "key_find",
                SalesCommand.PageNew => "key_new",
                SalesCommand.PageSave => "key_save",
                _ => null,
            } is { } name)
                words[name] = keys.Label(use);
        return words;
    }

    /// <summary>
    /// The word for a <see cref="GuardVerdict"/> a guarded save came back with; any verdict
    /// without its own word falls back to the generic refusal.
    /// </summary>
    public static string Guard(ILocaliser localiser, GuardVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // Only three verdicts have their own words; every other verdict, including ones added
        // later to the enum, shows the generic refusal.
        var key = verdict switch
        {
            GuardVerdict.PermissionDenied => GoodsReceivedStringKeys.VDenied,
            GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
            GuardVerdict.NotCoordinator => GoodsReceivedStringKeys.VNotCoordinator,
            _ => GoodsReceivedStringKeys.VOther,
        };
        return localiser.Text(key);
    }

    /// <summary>The word for a goods-receipt save verdict, naming the product where one is given.</summary>
    public static string Save(ILocaliser localiser, GoodsReceiptVerdict verdict, string product = "")
    {
        // An empty product counts as unnamed; a null product throws on Length, so callers pass the
        // empty default instead.
        ArgumentNullException.ThrowIfNull(localiser);
        // Without a product name these verdicts fall back to their unnamed words.
        if (verdict is GoodsReceiptVerdict.PackNotAvailable)
            return product.Length > 0
                ? Say(localiser, PurchasePackStringKeys.VNotAvailable, ("product", product))
                : localiser.Text(PurchasePackStringKeys.VNotAvailableAny);
        // This check must stay ahead of the switch below, or a tracking conflict would reach the
        // generic word and lose the product's name.
        if (verdict is GoodsReceiptVerdict.LotExpiryDiffers)
            return product.Length > 0
                ? Say(localiser, GoodsReceivedStringKeys.VLotExpiryDiffers, ("product", product))
                : localiser.Text(GoodsReceivedStringKeys.VLotExpiryDiffersAny);
        // Verdicts not listed here, including PackNotAvailable if its check above were removed,
        // fall back to the generic refusal.
        var key = verdict switch
        {
            GoodsReceiptVerdict.SupplierRequired => GoodsReceivedStringKeys.VSupplierRequired,
            GoodsReceiptVerdict.UnknownSupplier => GoodsReceivedStringKeys.VUnknownSupplier,
            GoodsReceiptVerdict.NoLines => GoodsReceivedStringKeys.VNoLines,
            GoodsReceiptVerdict.UnknownProduct => GoodsReceivedStringKeys.VUnknownProduct,
            GoodsReceiptVerdict.LineIsNotStocked => GoodsReceivedStringKeys.VNotStocked,
            GoodsReceiptVerdict.QuantityNotPositive => GoodsReceivedStringKeys.VQuantity,
            GoodsReceiptVerdict.QuantityNotInBaseUnit => GoodsReceivedStringKeys.VBaseUnit,
            GoodsReceiptVerdict.CostNegative => GoodsReceivedStringKeys.VCostNegative,
            GoodsReceiptVerdict.CostMissing => GoodsReceivedStringKeys.VCostMissing,
            GoodsReceiptVerdict.NoNumberingSeries => GoodsReceivedStringKeys.VNoSeries,
            GoodsReceiptVerdict.UnknownOrder => GoodsReceivedStringKeys.VUnknownOrder,
            GoodsReceiptVerdict.OrderSupplierMismatch => GoodsReceivedStringKeys.VOrderSupplier,
            GoodsReceiptVerdict.OrderNotOpen => GoodsReceivedStringKeys.VOrderClosed,
            GoodsReceiptVerdict.UnknownOrderLine => GoodsReceivedStringKeys.VOrderLine,
            GoodsReceiptVerdict.OverReceiptBeyondTolerance => GoodsReceivedStringKeys.VBeyond,
            GoodsReceiptVerdict.LineIsSerialTracked => GoodsReceivedStringKeys.VSerial,
            GoodsReceiptVerdict.DevicesRefused => PurchaseDeviceStringKeys.RefusedDevices,
            GoodsReceiptVerdict.DeviceCountDiffers => PurchaseDeviceStringKeys.RefusedCount,
            GoodsReceiptVerdict.DevicesNotPermitted => PurchaseDeviceStringKeys.RefusedPermission,
            GoodsReceiptVerdict.DevicesNotAvailable => PurchaseDeviceStringKeys.RefusedUnavailable,
            GoodsReceiptVerdict.DevicesAreBoughtOnAddDevices => PurchaseDeviceStringKeys.RefusedAddDevices,
            GoodsReceiptVerdict.PackInvalid => PurchasePackStringKeys.VInvalid,
            GoodsReceiptVerdict.LineTotalInvalid => PurchasePackStringKeys.VTotal,
            GoodsReceiptVerdict.LotOrExpiryRequired => GoodsReceivedStringKeys.VLotExpiry,
            _ => GoodsReceivedStringKeys.VOther,
        };
        return localiser.Text(key);
    }

    // The line a lot-or-expiry finding draws for a product: the key is picked by the
    // finding alone, and the product is named in it.
    public static string TrackingLine(
        ILocaliser localiser,
        string product,
        LotExpiryFinding finding)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // Lot missing with expiry missing gives the combined word, and lot missing alone gives the
        // lot word. Every finding without a missing lot gives the expiry word, even one whose
        // expiry is present.
        var key = finding.LotMissing
            ? finding.ExpiryMissing
                ? GoodsReceivedStringKeys.VLotExpiryMissing
                : GoodsReceivedStringKeys.VLotMissing
            : GoodsReceivedStringKeys.VExpiryMissing;
        return Say(localiser, key, ("product", product));
    }

    /// <summary>
    /// Only a billed receipt names anything in its word; the bill number is ignored for every other
    /// verdict.
    /// </summary>
    public static string Void(
        ILocaliser localiser,
        GoodsReceiptVoidVerdict verdict,
        string billNumber)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        var key = verdict switch
        {
            GoodsReceiptVoidVerdict.BilledReceipt => GoodsReceivedStringKeys.VoidBilled,
            GoodsReceiptVoidVerdict.StockAlreadyMoved => GoodsReceivedStringKeys.VoidMoved,
            GoodsReceiptVoidVerdict.AlreadyVoided => GoodsReceivedStringKeys.VoidAlready,
            GoodsReceiptVoidVerdict.UnknownReceipt => GoodsReceivedStringKeys.VoidUnknown,
            GoodsReceiptVoidVerdict.ReasonRequired => GoodsReceivedStringKeys.VoidReasonRequired,
            _ => GoodsReceivedStringKeys.VoidOther,
        };
        // An empty or null bill number cannot fill the bill placeholder, so it takes the unnamed
        // billed word instead.
        if (verdict is GoodsReceiptVoidVerdict.BilledReceipt && !string.IsNullOrEmpty(billNumber))
            return Say(localiser, key, ("bill", billNumber));
        // A bill that cannot be named gets the unnamed word.
        return verdict is GoodsReceiptVoidVerdict.BilledReceipt
            ? localiser.Text(GoodsReceivedStringKeys.VoidBilledUnnamed)
            : localiser.Text(key);
    }
}
