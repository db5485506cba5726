using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The fast purchase path: a product scanned or typed, its quantity and buy price, and a supplier
/// chosen, drawn up as one document.
/// </summary>
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    public EmptyLinesNotice EmptyLines { get; }

    public async Task AddProductAsync(
        Guid productUid, bool isNew = false, string? unitCode = null, bool unitDefined = false,
        KnownDevice? known = null, CancellationToken cancellationToken = default)
    {
        refusal = string.Empty;
        // Shop facts are read first; the shared library is consulted only when the shop has no
        // such product, so a product made locally from the library is never taken for a library
        // item again.
        ReceiptProductFacts? facts = await Task.Run(() => services.Sources.ProductFacts(productUid), cancellationToken).ConfigureAwait(true);
        var library = facts is null ? services.Library : null;
        var libraryItem = library is not null ? await Task.Run(() => library.Find(productUid), cancellationToken).ConfigureAwait(true) : null;
        if (libraryItem is not null)
        {
            if (libraryItem.TracksSerialsInFamily)
            {
                await AddLibraryDevicesAsync(library!, libraryItem, cancellationToken);
                return;
            }
            AddLibraryItem(libraryItem);
            return;
        }
        if (facts is null)
        {
            SayScan(Localiser.Text(QuickPurchaseStringKeys.VUnknownProduct));
            return;
        }
        if (facts.HasVariants)
        {
            // Stays null when no fan-out runs; a family that cannot be fanned out is refused by
            // name instead.
            Task? running = null;
            if (services.ParentVariants is not null)
            {
                FanOutFamily(facts, productUid, isNew, cancellationToken, ref running);
            }
            if (running is null)
            {
                SayScan(Say(QuickPurchaseStringKeys.LineHasVariants, ("product", facts.Name)));
                return;
            }
            await running;
            return;
        }
        string? why = RefusalFor(facts);
        if (why is not null)
        {
            SayScan(why);
            return;
        }
        if (facts.IsSerialTracked && services.DeviceCapture is not null)
        {
            // Only a shop device line is resumed here; a library line for the same product is left
            // alone, so capture for a shop scan never writes into it.
            ReceiptLineViewModel? open = Lines.FirstOrDefault(line => line.IsDeviceLine && line.Product.ProductUid == productUid && !line.IsLibrary);
            if (open is not null)
            {
                BeginDevices(open, known: known);
                return;
            }
        }
        // A device is that device, not another unit of the same make, so it gets a line of its own
        // rather than raising one already bought. A line at another pack than the one asked for
        // is not raised either.
        ReceiptLineViewModel? same = !facts.IsSerialTracked
            ? Lines.FirstOrDefault(line => line.Product.ProductUid == productUid && !line.HasLotOrExpiryTyped
                && (!unitDefined || string.Equals(line.SelectedPackChoice?.UnitCode, unitCode, StringComparison.Ordinal)))
            : null;
        // Raising an existing line skips the supplier and pack reads below, so a repeat scan costs
        // no service calls.
        if (same is not null)
        {
            same.AddOne();
            RaiseSummary();
            FocusAfterAdd(same);
            return;
        }

        PurchaseLineFacts? supplierFacts = await SupplierFactsAsync(productUid, cancellationToken);
        Money? last = supplierFacts?.LastCost;
        // Packs are read separately and merged into the facts before the line is built, so the
        // line's pack choices include them from the start.
        if ((await Task.Run(() => services.Sources.Packs(new[] { productUid }), cancellationToken)).TryGetValue(productUid, out ReceiptPackSet? packSet))
            facts = facts with { Packs = packSet };
        var line = new ReceiptLineViewModel(Localiser, formatter, facts, order: null, last, Quantity.FromDecimal(1m, facts.ProductUnit ?? facts.BaseUnit),
            showsCost, services.ExpiryInBuild, 0L, OnLineChanged, supplierFacts, takesDevices: services.DeviceCapture is not null,
            priceContext);
        if (isNew)
            line.MarkBadge(Words["badge_new"]);
        // When a unit was named but no bought pack matches it, the first choice is taken rather
        // than refusing the scan.
        PackChoice chosen = !unitDefined ? PackEntry.StartingChoice(line.PackChoices)
            : line.PackChoices.FirstOrDefault(choice => !choice.IsOwn && string.Equals(choice.UnitCode, unitCode, StringComparison.Ordinal)) ?? line.PackChoices[0];
        // An own choice is the base unit the line already starts at, so only a real pack needs
        // setting.
        if (!chosen.IsOwn)
        {
            line.SetPack(chosen, 1m);
        }
        Lines.Add(line);
        AfterLinesChanged();
        // A device line opens capture at once instead of moving focus; capture's outcome sets
        // focus when it closes.
        if (line.IsDeviceLine)
        {
            BeginDevices(line, known: known);
            return;
        }
        FocusAfterAdd(line);
    }

    /// <summary>Sets up the dialog that asks which variants of a family go on the receipt.</summary>
    private void ConstructVariants(ILocaliser localiser, IValueFormatter formatter)
    {
        Variants = new QuickVariantChoiceViewModel(localiser, formatter);
        whichOne = Variants;
        Variants.Opened += (_, _) => RaiseDialogs();
        Variants.Closed += (_, _) => AfterDialog();
        // The task is kept in Choosing so the page can tell a variant add is still running.
        Variants.Chosen += (_, uids) => Choosing = ApplyFamilyChoiceAsync(uids);
    }

    private void FanOutFamily(ReceiptProductFacts facts, Guid productUid, bool isNew, CancellationToken cancellationToken, ref Task? running)
    {
        running = AddFamilyAsync(facts, productUid, isNew, cancellationToken);
    }

    private void FanOutLibraryFamily(LibraryPick head)
    {
        AddLibraryFamily(head);
    }

    private void ReadShopVariantAttributes(int mine, CancellationToken cancellationToken, ref Task reading)
    {
        reading = ReadShopVariantAttributesAsync(mine, cancellationToken);
    }

    /// <summary>
    /// Puts a library product on the receipt, raising a line already there for it at the same pack.
    /// </summary>
    private void AddLibraryItem(LibraryPick item)
    {
        if (item.IsFamily)
        {
            FanOutLibraryFamily(item);
            return;
        }

        ReceiptLineViewModel? existing = Lines.FirstOrDefault(
            line => line.Product.ProductUid == item.ItemUid && !line.HasLotOrExpiryTyped
            && (item.ScannedPackUnit.Length == 0 || string.Equals(line.SelectedPackChoice?.UnitCode, item.ScannedPackUnit, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            existing.AddOne();
            RaiseSummary();
            FocusAfterAdd(existing);
            return;
        }

        ReceiptLineViewModel line = NewLibraryLine(item, Quantity.FromDecimal(1m, item.OwnUnit ?? item.BaseUnit));
        PackChoice? pack = LibraryLines.StartingPack(line.PackChoices, item);
        // Null leaves the line at its base unit.
        if (pack is not null)
        {
            line.SetPack(pack, 1m);
        }

        Lines.Add(line);
        AfterLinesChanged();
        FocusAfterAdd(line);
    }

    /// <summary>
    /// A serial-tracked library product is made in the shop first, then added like any other product.
    /// </summary>
    private async Task AddLibraryDevicesAsync(ILibraryPicking library, LibraryPick item, CancellationToken cancellationToken)
    {
        if (services.DeviceCapture is null)
        {
            SayScan(Localiser.Text(CatalogueLibraryBuyingStringKeys.FailureDeviceElsewhere,
                Named(("name", item.Name))));
            return;
        }

        int version = documentVersion;
        LibraryMadeAtPick pick = await LibraryLines.MakeAtPickAsync(library, Localiser, item, cancellationToken);
        // The document can be discarded or finished while the library item is being made; a
        // changed version or a done page means the result belongs to nothing on screen and is
        // dropped.
        if (version != documentVersion || isDone)
        {
            return;
        }

        // A failure can come with a made product, so the message is shown and the product is still
        // added when one was made.
        if (pick.Failure.Length > 0)
            SayScan(pick.Failure);

        // Once made in the shop the product goes through the ordinary path, which opens device
        // capture for it as for any serial-tracked product.
        if (pick.ProductUid is { } madeAt)
            await AddProductAsync(madeAt, cancellationToken: cancellationToken);
    }

    /// <summary>A product's facts together with its packs.</summary>
    private ReceiptProductFacts MadeProductFacts(Guid productUid) => LibraryLines.WithPacks(services.Sources.ProductFacts(productUid), services.Sources.Packs(new[] { productUid }));

    /// <summary>A library line the way every product line is built, with its library tagged on.</summary>
    private ReceiptLineViewModel NewLibraryLine(LibraryPick item, Quantity quantity)
    {
        ReceiptProductFacts facts = LibraryLines.FactsOf(item);
        var line = new ReceiptLineViewModel(Localiser, formatter, facts, order: null, lastCost: null, quantity,
            showsCost, services.ExpiryInBuild, 0L, OnLineChanged, supplierFacts: null, takesDevices: services.DeviceCapture is not null,
            priceContext);
        line.MarkLibrary(item, LibraryDocument.Purchase, false);
        line.EnableLibraryPackPrices();
        return line;
    }

    /// <summary>Drop the lines that came with a main product and never had a quantity. Returns how many went.</summary>
    public int RemoveEmptyLines()
    {
        // Only lines that came with a main product and never got a quantity go; lines added alone
        // stay even when empty.
        ReceiptLineViewModel[] empty = Lines.Where(line => line.CameWithMainProduct && line.HasNoQuantity).ToArray();
        foreach (ReceiptLineViewModel line in empty)
            Lines.Remove(line);
        // The notice is hidden even when nothing was removed, so it never lingers over an
        // unchanged list.
        EmptyLines.Hide();
        if (empty.Length > 0)
        {
            AfterLinesChanged();
            notifier.Info(Localiser.Plural(VariantFanOutStringKeys.Removed, empty.Length,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(empty.Length) }));
        }
        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        return empty.Length;
    }

    /// <summary>
    /// Opens device capture for a device line. Returns whether it opened.
    /// </summary>
    /// <param name="prefill">Text the capture opens with already typed.</param>
    /// <param name="known">The device found before the line opened, spared the device service's own search.</param>
    public bool BeginDevices(ReceiptLineViewModel line, string? prefill = null, KnownDevice? known = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        IDeviceCapturePanel? panel = services.DeviceCapture;
        // Capture is single: an open panel, another open dialog or a finished page refuses, and a
        // non-device line has nothing to capture.
        if (panel is null || panel.IsOpen || !line.IsDeviceLine || IsAnyDialogOpen || isDone)
        {
            return false;
        }

        bool opened = false;
        OpenDeviceCapture(panel, line, prefill, known, ref opened);
        return opened;
    }

    private void OpenDeviceCapture(IDeviceCapturePanel panel, ReceiptLineViewModel line,
        string? prefill, KnownDevice? known, ref bool opened)
    {
        // A panel that cannot be begun this way leaves opened false, so the caller sees capture
        // did not open.
        if (panel is not IBeginsDeviceCapture begin)
        {
            return;
        }
        // Every line of the same device family shares one capture, so units already held across
        // them are shown together and resumed.
        IReadOnlyList<ReceiptLineViewModel> family = PurchaseDeviceCosts.Family(Lines, line);
        // The cost shown respects whether cost is visible, while the document cost is always
        // carried so units are priced even when cost is hidden.
        Money? cost = showsCost ? line.EffectiveCost : null;
        Money? documentCost = line.EffectiveCost;
        string? costLabel = cost is Money costMoney
            ? Localiser.Text(PurchaseDeviceStringKeys.CostEach, Named(("cost", formatter.Amount(costMoney))))
            : null;
        (IReadOnlyList<DeviceUnitEntry> held, IReadOnlyList<Money?> heldCosts) = PurchaseDeviceCosts.Held(family, documentCost);
        bool resume = held.Count > 0;
        // Codes already read on other families are passed as known, so the same serial cannot be
        // captured onto a second product on this receipt.
        string[] elsewhere = Lines
            .Where(other => !family.Contains(other))
            .SelectMany(other => other.Devices)
            .SelectMany(device => device.Codes)
            .Select(code => code.Code)
            .ToArray();
        // A device found before the line opened joins the units this receipt already holds for it.
        IReadOnlyList<DeviceUnitEntry> readUnit = known is not null
            ? resume ? held.Append(known.Entry).ToArray() : new[] { known.Entry }
            : held;

        begin.Begin(new DeviceCaptureHost(
            ProductUid: line.Product.ProductUid,
            ProductName: line.ProductName,
            Type: line.Product.DeviceType,
            CostSentence: costLabel ?? string.Empty,
            CostFigure: cost is Money costText ? formatter.Editable(costText) : string.Empty,
            Shape: resume ? DeviceCaptureShape.Resume : DeviceCaptureShape.Capture,
            Current: readUnit,
            Ordered: null,
            Confirmed: result =>
            {
                // The outcome may land on a different line of the family than the one opened, so
                // focus follows the line it returns.
                ReceiptLineViewModel target = PurchaseDeviceCosts.Put(Lines, family, documentCost, result);
                AfterLinesChanged();
                FocusAfterAdd(target);
                return Task.CompletedTask;
            },
            FromCustomer: ChosenSeller is { IsCustomer: true },
            Prefill: prefill,
            OtherLines: elsewhere,
            AsksRowPrices: true,
            PriceCeiling: DeviceCaptureCeilings.Of(line.Product),
            AsksRowCosts: resume,
            CurrentCosts: heldCosts));
        opened = true;
    }

    /// <summary>
    /// Why a scan that found one product cannot go on the receipt. Null when it can.
    /// </summary>
    private string? RefusalFor(ReceiptProductFacts facts)
    {
        if (!facts.IsStocked)
        {
            return Say(QuickPurchaseStringKeys.LineNotStocked, ("product", facts.Name));
        }
        if (facts.IsSerialTracked && services.DeviceCapture is null)
        {
            return Say(QuickPurchaseStringKeys.LineSerial, ("product", facts.Name));
        }
        return null;
    }

    private async Task<IReadOnlyDictionary<Guid, PurchaseLineFacts>> SupplierFactsManyAsync(
        IReadOnlyList<Guid> productUids, CancellationToken cancellationToken)
    {
        // Supplier, actor and location are fixed before the background call, so the query uses the
        // values current when the add began.
        Guid supplier = SupplierForReads();
        UserActor actor = services.Actors.BeginActionAs();
        Guid location = services.LocationUid();
        GuardedOutcome<IReadOnlyList<PurchaseLineFacts>> outcome = await Task.Run(
            () => services.Purchasing.LineFacts.InvokeAsync(actor, new PurchaseLineFactsQuery(supplier, location, productUids), cancellationToken),
            cancellationToken).ConfigureAwait(true);
        var result = new Dictionary<Guid, PurchaseLineFacts>();
        // Any verdict but success yields an empty map; callers then build lines with no last cost
        // rather than failing the scan.
        if (outcome.Verdict == GuardVerdict.Executed)
        {
            // A repeated product in the result keeps the last fact.
            foreach (PurchaseLineFacts fact in outcome.Result ?? Array.Empty<PurchaseLineFacts>())
                result[fact.ProductUid] = fact;
        }
        return result;
    }

    /// <summary>
    /// Moves focus to the line just added when the screen steps through lines, otherwise back to the scan box.
    /// </summary>
    private void FocusAfterAdd(ReceiptLineViewModel line)
    {
        if (StepsThroughLine)
        {
            LineFocusRequested?.Invoke(this, line);
            return;
        }
        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A search-list pick carries a unit, and a unit carries a barcode: one of a pack's own,
    /// which is the unit itself on the receipt. A code <paramref name="typed"/> that the pick matched exactly may be such a barcode too.</summary>
    public async Task AddPickedAsync(ProductPick pick, string typed = "", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pick);
        if (isDone)
        {
            return;
        }
        // The pack's own barcode finds the pack's unit, and the line is put together at its size at once.
        string packCode = pick.Pack is { IsBase: false } ? pick.Code : pick.IsExactCode ? typed.Trim() : string.Empty;
        ReceiptPackScan? packScan = packCode.Length > 0 ? await Task.Run(() => services.Sources.ScanPackAsync(packCode, cancellationToken), cancellationToken).ConfigureAwait(true) : null;
        if (packScan is not null)
        {
            if (packScan.IsArchived)
            {
                SayScan(Localiser.Text(PurchasePackStringKeys.ScanArchived));
                return;
            }
            // An archived pack and a pack not bought are refused before any line is touched.
            if (!packScan.IsBought)
            {
                SayScan(Localiser.Text(PurchasePackStringKeys.ScanNotBought));
                return;
            }
            await AddProductAsync(packScan.ProductUid, unitCode: packScan.UnitCode, unitDefined: true, cancellationToken: cancellationToken);
            return;
        }
        // A pick on a pack's unit goes on at that unit.
        string? unitCode = pick.Pack is { IsBase: false } ? pick.Pack.UnitCode : null;
        await AddProductAsync(pick.Uid, unitCode: unitCode,
            unitDefined: unitCode is not null || pick.IsExactCode, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// A scan that matched no product: a known device answering to it is taken, otherwise a new
    /// product may be started from it, and anything else is named in the scan line.
    /// </summary>
    public void ProductNotFound(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // An empty scan does nothing, and after the document is done no lookup starts.
        if (isDone || text.Length == 0) return;
        // Fire and forget: the lookup handles its own failures, and a scan from here carries no
        // generation so it is never dropped as stale.
        _ = NoProductMatchedAsync(text, null, CancellationToken.None, createByName: true);
    }

    private async Task NoProductMatchedAsync(string text, int? generation, CancellationToken cancellationToken, bool createByName = false)
    {
        IKnownDeviceLookup? lookup = services.KnownDevices;
        if (lookup is not null)
        {
            KnownDevice? known = null;
            try
            {
                known = await lookup.FindAsync(text, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception failure) when (failure is not OperationCanceledException and not OutOfMemoryException)
            {
                // The lookup is the best-effort answer: a device service that cannot answer must
                // not take the barcode with it.
            }
            // An answer can land after the document under it has gone, or after a newer scan
            // already did something with this one.
            if (isDone || (generation is int g && g != scanGeneration)) return;
            if (known is not null)
            {
                await UseKnownDeviceAsync(text, known, cancellationToken);
                return;
            }
        }
        // A barcode-shaped text starts a product under that barcode before any name-based start is
        // tried.
        if (canCreateProduct && LooksLikeBarcode(text))
        {
            // A barcode nothing knows starts a new product under that barcode.
            Product.Begin(text, "", null);
            Notify(string.Empty);
            return;
        }
        // Starting by name is skipped while a dialog is open, since the product dialog would stack
        // on it; the text is then reported as unmatched.
        if (canCreateProduct && createByName && !IsAnyDialogOpen)
        {
            Product.Begin(string.Empty, text, null);
            Notify(string.Empty);
            return;
        }
        SayScan(Say(QuickPurchaseStringKeys.ScanNone, ("text", text)));
    }
}
