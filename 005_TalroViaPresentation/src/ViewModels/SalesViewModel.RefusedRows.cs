using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    /// <summary>
    /// How long a fresh line carries its just-added highlight.
    /// </summary>
    public static TimeSpan RecentLineDuration { get; } = TimeSpan.FromMilliseconds(600);

    private const decimal GroupPercentageDivisor = 1000000m;

    /// <summary>
    /// The commands the screen answers itself.
    /// </summary>
    public static IReadOnlySet<SalesCommand> SelfHandled { get; } = new HashSet<SalesCommand>
    {
        SalesCommand.FindProduct,
        SalesCommand.ChangeUnit,
        SalesCommand.OpenPayment,
        SalesCommand.ApplyDiscount,
        SalesCommand.ApplyInvoiceDiscount,
        SalesCommand.SelectCustomer,
        SalesCommand.ToggleFulfilment,
    };

    /// <summary>
    /// The commands refused while a figure is being captured.
    /// </summary>
    public static IReadOnlySet<SalesCommand> RefusedWhileCapturing { get; } = new HashSet<SalesCommand>
    {
        SalesCommand.FindProduct,
        SalesCommand.StartReturn,
        SalesCommand.FinishDialogue,
        SalesCommand.SelectCustomer,
        SalesCommand.DeleteSelectedLine,
        SalesCommand.SplitLine,
        SalesCommand.CancelDialogue,
        SalesCommand.ClearSale,
        SalesCommand.ChangeQuantity,
        SalesCommand.Delivery,
    };

    /// <summary>The exchange dialogue's toolbar, in its order.</summary>
    private static readonly SalesCommand[] ExchangeToolbarOrder =
    [
        SalesCommand.StartReturn,
        SalesCommand.ExchangeReceipt,
        SalesCommand.FinishDialogue,
        SalesCommand.CancelDialogue,
    ];

    /// <summary>
    /// Why a row is held out of the basket. Each is a different question for the cashier, which a
    /// changed count cannot carry: the first two are both pricing, but they are answered at two
    /// different doors (the serial card vs the product windows), and <see cref="UnitMissing"/> and
    /// <see cref="TaxMissing"/> are neither — they are the offer's own data.
    /// </summary>
    private enum RefusedReason
    {
        /// <summary>The product has no selling price.</summary>
        NoPrice = 1,

        /// <summary>These exact units carry no price of their own.</summary>
        DeviceNoPrice = 2,

        /// <summary>The product does not say which unit it is sold in.</summary>
        UnitMissing = 3,

        /// <summary>The product is not assigned a VAT group.</summary>
        TaxMissing = 4,
    }

    /// <summary>A row held out of the basket, with what is needed to explain and fix it.</summary>
    private sealed record RefusedRow(
        int Key,
        RefusedReason Reason,
        string ProductName,
        string Code,
        Guid ProductUid,
        Guid SerialUid,
        bool IsDevice);

    /// <summary>
    /// Clears the warning rows that the line just added answers. Only a newly added line counts; a
    /// merged quantity or a refusal leaves the rows as they are.
    /// </summary>
    private void ClearRefusedRowsAnswered(ProductEntryOutcome outcome)
    {
        if (outcome != ProductEntryOutcome.Added || refusedRows.Count == 0)
        {
            return;
        }

        // The new line is taken to be the selected one. When the index is out of range, nothing is
        // cleared rather than guessing which line was added.
        var added = cart.SelectedLineIndex;
        if (added < 0 || added >= cart.Lines.Count)
        {
            return;
        }

        var line = cart.Lines[added];
        var productUid = line.ProductUid;
        var device = line.Device;

        // A line with a product UID clears every row for that product, whatever the reason. A
        // device line also clears the device-price rows whose scanned code the unit carries, so a
        // unit sold under a second code still answers its row.
        refusedRows.RemoveAll(each =>
            (productUid != Guid.Empty && each.ProductUid == productUid)
            || (each.Reason == RefusedReason.DeviceNoPrice && device is not null && DeviceHoldsCode(device, each.Code)));
    }

    /// <summary>
    /// An empty code never matches, so a row scanned without a code cannot be cleared by whichever
    /// device happens to be added.
    /// </summary>
    private static bool DeviceHoldsCode(LineDevice device, string code)
    {
        if (code.Length == 0)
        {
            return false;
        }

        // Ordinal is deliberate: codes are printed labels, not words to compare
        // culturally.
        if (string.Equals(device.Code, code, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The unit's additional codes count as well as its main one, because the row keeps the
        // code that was scanned.
        foreach (var extra in device.Codes)
        {
            if (string.Equals(extra.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the warning rows into Lines from firstIndex onward. Existing view models are reused
    /// where present and new ones appended after them. Returns how many slots the rows took, so the
    /// caller can trim what follows. For example, with 2 rows and firstIndex 5, slots 5 and 6 are
    /// used and 2 is returned.
    /// </summary>
    private int ReconcileRefusedRows(int firstIndex)
    {
        for (var i = 0; i < refusedRows.Count; i++)
        {
            var facts = FactsFor(refusedRows[i]);
            var slot = firstIndex + i;

            if (slot < Lines.Count)
            {
                Lines[slot].BindRefused(in facts);
                continue;
            }

            var row = new CartLineViewModel(Localiser, Formatter, facts.ProductName, string.Empty);
            row.BindRefused(in facts);
            Lines.Add(row);
        }

        // Highlights one row at most, and only when the marked position is still in range. The
        // mark is reset afterwards, so a later rebuild does not highlight the same row again.
        if (refusedRowToShow >= 0 && refusedRowToShow < refusedRows.Count)
        {
            var shown = firstIndex + refusedRowToShow;
            // Captured in a local so the deferred call reports the slot as it was computed here.
            dispatch(() => LineChangedRecently?.Invoke(this, shown));
        }

        refusedRowToShow = -1;

        return refusedRows.Count;
    }

    private RefusedRowFacts FactsFor(RefusedRow row)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["product"] = row.ProductName,
            ["code"] = row.Code,
        };

        // Permissions are read on every build, so the fix shortcut follows whoever is acting now.
        var permissions = actors.BeginActionAs().Permissions;

        ResourceKey leadKey;
        ResourceKey reasonKey;
        ResourceKey whereKey;
        ResourceKey askKey;
        bool canFix;
        var action = string.Empty;

        switch (row.Reason)
        {
            case RefusedReason.NoPrice:
                leadKey = row.IsDevice
                    ? SalesRefusedRowStringKeys.LeadDevice
                    : SalesRefusedRowStringKeys.LeadProduct;
                reasonKey = SalesRefusedRowStringKeys.ReasonNoPrice;
                whereKey = SalesRefusedRowStringKeys.WhereProduct;
                askKey = SalesRefusedRowStringKeys.AskPrice;
                canFix = permissions.Has(Permissions.ProductEdit);
                // The shortcut text appears only when all three hold: the user may edit, a route
                // is wired, and there is a UID to open. Otherwise the action stays empty and no
                // button is offered.
                if (canFix && OpenProductRoute is not null && row.ProductUid != Guid.Empty)
                {
                    action = Localiser.Text(SalesEntryStringKeys.SerialSetPrice);
                }

                break;

            case RefusedReason.DeviceNoPrice:
                leadKey = SalesRefusedRowStringKeys.LeadDevice;
                reasonKey = SalesRefusedRowStringKeys.ReasonDeviceNoPrice;
                whereKey = SalesRefusedRowStringKeys.WhereDevice;
                askKey = SalesRefusedRowStringKeys.AskPrice;
                canFix = permissions.Has(Permissions.InventorySerialManage);
                if (canFix && OpenDeviceRoute is not null && row.SerialUid != Guid.Empty)
                {
                    action = Localiser.Text(SalesEntryStringKeys.SerialSetPrice);
                }

                break;

            // UnitMissing and TaxMissing are handled together here, because both are fixed on the
            // product's own data.
            default:
                leadKey = SalesRefusedRowStringKeys.LeadOther;
                reasonKey = row.Reason == RefusedReason.UnitMissing
                    ? SalesRefusedRowStringKeys.ReasonUnitMissing
                    : SalesRefusedRowStringKeys.ReasonTaxMissing;
                whereKey = SalesRefusedRowStringKeys.WhereProductData;
                askKey = SalesRefusedRowStringKeys.AskFix;
                canFix = permissions.Has(Permissions.ProductEdit);
                if (canFix && OpenProductRoute is not null && row.ProductUid != Guid.Empty)
                {
                    action = Localiser.Text(SalesRefusedRowStringKeys.ActionOpenProduct);
                }

                break;
        }

        // The middle sentence tells a permitted user where to fix the problem and asks anyone else
        // to get it fixed. The last sentence always says that payment is blocked.
        var segments = new[]
            {
                Localiser.Text(reasonKey, values),
                Localiser.Text(canFix ? whereKey : askKey),
                Localiser.Text(SalesRefusedRowStringKeys.PayBlockedLine),
            }
            ;

        var detail = string.Join(" ", segments);
        return new RefusedRowFacts(
            row.Key,
            row.ProductName,
            Localiser.Text(leadKey),
            detail,
            action,
            Localiser.Text(SalesRefusedRowStringKeys.Remove));
    }

    /// <summary>
    /// Opens the card for the row's right thing to fix. Device refusals still open by serial UID
    /// because one UID points at one physical unit's card.
    /// </summary>
    public void RunRefusedAction(int key)
    {
        // Looked up by key, so a row removed after rendering simply does nothing here.
        var row = refusedRows.Find(each => each.Key == key);

        if (row is null)
        {
            return;
        }

        if (row.Reason == RefusedReason.DeviceNoPrice)
        {
            if (OpenDeviceRoute is null || row.SerialUid == Guid.Empty)
            {
                return;
            }

            OpenDeviceRoute(row.SerialUid);

            return;
        }

        // A product-level reason either opens the product or has no action row to render.
        if (OpenProductRoute is null || row.ProductUid == Guid.Empty)
        {
            return;
        }

        OpenProductRoute(row.ProductUid);
    }

    /// <summary>
    /// Removes the row. Keyed rather than by index: a rebuild between rendering and clicking
    /// could re-index what stood at that position.
    /// </summary>
    public void RemoveRefusedRow(int key)
    {
        // Refresh runs only when a row was actually removed, so an unknown key costs nothing.
        if (refusedRows.RemoveAll(each => each.Key == key) == 0)
        {
            return;
        }

        Refresh();
        RequestEntryFocus();
    }

    /// <summary>
    /// Hands an empty receipt's Escape to the newest refused row.
    /// </summary>
    /// <remarks>
    /// Returns whether it removed a row, so the shell can pass the key on when no row was here
    /// to remove.
    /// </remarks>
    public bool RemoveNewestRefusedRowWhenCartIsEmpty()
    {
        if (refusedRows.Count == 0 || !cart.IsEmpty)
        {
            return false;
        }

        // The newest row is the last one in the list, and only one row goes per Escape.
        var rows = refusedRows;
        RemoveRefusedRow(rows[^1].Key);
        return true;
    }

    /// <summary>
    /// Drops every held-over row, and when asked says which products went.
    /// </summary>
    private void DropRefusedRows(bool say)
    {
        if (refusedRows.Count == 0)
        {
            return;
        }

        var separator = Localiser.Text(SalesRefusedRowStringKeys.DroppedSeparator);

        // Names are deduplicated, so a product refused several times is named once in the toast.
        var joined = string.Join(
            separator,
            refusedRows.Select(each => each.ProductName).Distinct(StringComparer.Ordinal));

        refusedRows.Clear();
        // Also resets the pending highlight, which would otherwise index into rows that no longer
        // exist.
        refusedRowToShow = -1;

        if (say)
        {
            RaiseToast(
                SalesToastKind.PackOutcome,
                Localiser.Text(SalesRefusedRowStringKeys.Dropped, new Dictionary<string, string>(StringComparer.Ordinal) { ["products"] = joined }),
                StatusAlertSeverity.Warning);
        }
    }

    /// <summary>
    /// Notes whether the command in hand ends the basket while a refused row is held over.
    /// </summary>
    private void NoteBasketCommand(SalesCommand command)
    {
        // Only true when rows exist, so commands given on a clean basket are never flagged.
        basketEnding = refusedRows.Count > 0 && BasketEndingCommands.Contains(command);
    }

    private void SayPayBlockedByRefusedRow()
    {
        RaiseToast(
            SalesToastKind.PackOutcome,
            Localiser.Text(SalesRefusedRowStringKeys.PayBlockedToast),
            StatusAlertSeverity.Warning);
    }

#pragma warning disable CA1861
    /// <summary>
    /// Every command that ends the sale in progress.
    /// </summary>
    private static readonly HashSet<SalesCommand> BasketEndingCommands =
    [
        SalesCommand.ClearSale,
        SalesCommand.ResumeHeldSale,
        SalesCommand.CloseDay,
        SalesCommand.OpenReports,
        SalesCommand.OpenInventory,
        SalesCommand.OpenCustomers,
    ];
#pragma warning restore CA1861

    /// <summary>
    /// Says why the line a figure just failed on was not added.
    /// </summary>
    private void SayEntryRefusal(ProductEntryFeedback last)
    {
        // Verdicts not listed here give no toast; the caller sees nothing extra for them.
        var key = last.PricingRefusal switch
        {
            LinePricingVerdict.NoBatchAvailable => SalesRefusedRowStringKeys.ToastNoLot,
            LinePricingVerdict.BatchExpired => SalesRefusedRowStringKeys.ToastLotExpired,
            LinePricingVerdict.QuantityNotOnLabel => SalesRefusedRowStringKeys.ToastLabelQuantity,
            LinePricingVerdict.PrecisionRefused => SalesRefusedRowStringKeys.ToastQuantity,
            LinePricingVerdict.NoSellableVariant => SalesRefusedRowStringKeys.ToastNoVariant,
            LinePricingVerdict.SerialNotRegistered => SalesEntryStringKeys.SerialNotRegistered,
            LinePricingVerdict.DeviceInCart => SalesEntryStringKeys.SerialInCart,

            _ => null as ResourceKey?,
        };

        if (key is null)
        {
            return;
        }

        RaiseToast(SalesToastKind.PackOutcome, Localiser.Text(key.Value), StatusAlertSeverity.Warning);
    }
}
