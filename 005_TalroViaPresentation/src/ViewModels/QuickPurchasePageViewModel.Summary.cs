using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;
using BalanceDirection = TalroVia.Domain.Customers.BalanceDirection;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Quick Purchase: goods that arrive are put on a bill, optionally against a supplier, with what was paid for them
/// and a sentence saying what the save will do.
/// </summary>
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate,
    IDraftSource
{
    /// <summary>
    /// The supplier the Create Supplier form has just confirmed, chosen on the page.
    /// </summary>
    private void OnSupplierAdded(Guid supplierUid)
    {
        // Suppliers made while the page is open may not be in the cached list yet, so it is
        // reloaded once before looking for the new one.
        if (!suppliers.Any(supplier => supplier.Uid == supplierUid || supplier.SupplierUid == supplierUid))
        {
            ReloadSuppliers();
        }

        QuickSupplier match = suppliers.FirstOrDefault(
            supplier => supplier.Uid == supplierUid || supplier.SupplierUid == supplierUid);

        // A match may be found by either of its two ids; where none is found, FirstOrDefault gives
        // the default struct whose Uid is empty, and the confirmed id itself is used as the key.
        Guid chosen = match.Uid != Guid.Empty ? match.Uid : supplierUid;

        // Stays null when no option carries the chosen key, which leaves the page with no supplier
        // picked.
        SelectedSupplier = SupplierOptions.FirstOrDefault(option => option.Key is Guid key && key == chosen);

        // The option list may have been rebuilt by the reload, so the view is told to read it
        // again.
        Notify(nameof(SupplierOptions));
    }

    /// <summary>
    /// The product the Create Product form has just confirmed, put onto the bill. A problem with its variants is
    /// said instead, and the product is then not added.
    /// </summary>
    private async Task AddCreatedProductAsync(QuickProductCreated created)
    {
        // Whatever added a product to the catalogue — the Create Product form a clerk fills over this page as
        // well — has changed the catalogue, so the screen it is over refreshes rather than waiting to be the
        // visible page.
        services.CatalogueChanged?.Invoke();

        // A variants problem stops the add, but the catalogue has already been told it changed,
        // because the product itself was created.
        if (created.VariantsProblem.Length > 0)
        {
            notifier.Warning(created.VariantsProblem);
            return;
        }

        await AddProductAsync(created.ProductUid);
    }

    /// <summary>
    /// After any sheet or popup above the page closes: the dialog state is raised again and the scanner is
    /// listening on the bare page.
    /// </summary>
    private void AfterDialog()
    {
        RaiseDialogs();
        // The scanner gets focus back here so that a scan right after a dialog closes lands on the
        // page, not on a control that has gone.
        ScanFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseDialogs()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(IsDevicesOpen));
        Notify(nameof(IsLeaveOpen));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogFillsCard));
        Notify(nameof(DialogAccessibleName));
    }

    private void OnLineChanged()
    {
        EmptyLines.Hide();
        // Any edit to a line clears the last refusal, since it may no longer hold.
        refusal = string.Empty;
        RaiseSummary();
        // Single-line edits wait for a pause before the preview refreshes; adding or removing
        // lines refreshes it at once.
        SchedulePreview();
    }

    private void AfterLinesChanged()
    {
        EmptyLines.Hide();
        Notify(nameof(HasLines));
        Notify(nameof(HasNoLines));
        Notify(nameof(CanSave));
        Notify(nameof(ShowsExpiryColumn));
        Notify(nameof(ExpiryHeader));
        RaisePrices();
        // Newly added lines that want lots in stock are asked for here, not when the line is
        // edited.
        ScheduleLotReads();
        NotifySellerDevices();
        RaiseSummary();
        _ = RefreshPreviewAsync();
    }

    /// <summary>
    /// The cost column and everything hung off it.
    /// </summary>
    private void RaisePrices()
    {
        Notify(nameof(ShowsPriceColumns));
        Notify(nameof(PriceHeader));
        Notify(nameof(MrpHeader));
        Notify(nameof(PricesNote));
        Notify(nameof(CardNote));
    }

    /// <summary>
    /// Asks for the lots already in stock for every line that wants them, chained behind any earlier read.
    /// </summary>
    private void ScheduleLotReads()
    {
        ReceiptLineViewModel[] asked =
            Lines.Where(line => line.Prices.WantsLotsInStock).ToArray();
        if (asked.Length == 0)
        {
            return;
        }

        foreach (ReceiptLineViewModel line in asked)
        {
            line.Prices.MarkLotsAsked();
        }

        // The new read is chained behind the earlier one, so no two reads are awaited out of
        // order.
        Task earlier = lotReads;
        lotReads = ReadLotsInStockAsync(earlier, asked);
    }

    private async Task ReadLotsInStockAsync(
        Task earlier, ReceiptLineViewModel[] asked)
    {
        // Two lines for the same product share one read.
        Guid[] uids = asked.Select(line => line.Product.ProductUid).Distinct().ToArray();
        try
        {
            IReadOnlyDictionary<Guid, IReadOnlyList<TalroVia.Application.Procurement.LotInStock>> read =
                await Task.Run(() => prices.LotsInStockAsync(uids, CancellationToken.None))
                    .ConfigureAwait(true);

            // Every line that was asked gets an answer, an empty one where the read returned nothing for it.
            foreach (ReceiptLineViewModel line in asked)
            {
                line.Prices.SetLotsInStock(
                    read.TryGetValue(line.Product.ProductUid, out IReadOnlyList<TalroVia.Application.Procurement.LotInStock>? lots)
                        ? lots
                        : Array.Empty<TalroVia.Application.Procurement.LotInStock>());
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed read sets nothing on the lines.
        }

        // The earlier read is awaited after this one's answers are set, so a failure or slow read
        // earlier on never holds back these lines.
        await earlier.ConfigureAwait(true);
    }

    // Waits for a pause before refreshing the preview; only the latest change goes on to refresh it.
    private void SchedulePreview()
    {
        // Each change bumps the generation; a pause that wakes to find a newer generation drops
        // its refresh, so a burst of typing gives one refresh.
        int generation = ++pauseGeneration;
        _ = PauseThenPreviewAsync(generation);
    }

    private async Task PauseThenPreviewAsync(int generation)
    {
        await Task.Delay(previewPause).ConfigureAwait(true);
        if (generation == pauseGeneration)
        {
            await RefreshPreviewAsync().ConfigureAwait(true);
        }
    }

    private void RaiseSummary()
    {
        // FollowTotal runs first, so the summary and sentence notified below read the paid figure
        // it may have just set.
        FollowTotal();
        Notify(nameof(LinesText));
        Notify(nameof(PiecesText));
        Notify(nameof(ShowsPieces));
        Notify(nameof(ShowsTotal));
        Notify(nameof(TotalText));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(BarLead));
        Notify(nameof(HasLibraryLines));
        Notify(nameof(LibraryMakesText));
        Notify(nameof(LibraryNeedsPriceText));
        Notify(nameof(HasLibraryNeedsPrice));
        Notify(nameof(CanSave));
        RaiseSentence();
    }

    /// <summary>
    /// The sentence and everything that draws it.
    /// </summary>
    private void RaiseSentence()
    {
        Notify(nameof(Sentence));
        Notify(nameof(HasSentence));
        Notify(nameof(BalanceSentence));
        Notify(nameof(HasBalanceSentence));
        Notify(nameof(BalanceTone));
    }

    /// <summary>
    /// Keeps the paid box at what the sale asks for while the clerk has not touched it: the whole total, or only the
    /// part above what the supplier's credit will take where credit is used. Once the clerk owns the figure, it is
    /// left alone.
    /// </summary>
    private void FollowTotal()
    {
        // Once the clerk has typed in the paid box, or when the page shows no cost, the figure is
        // left as it stands.
        if (paidTouched || !showsCost)
        {
            return;
        }

        Money total = Totals().Total;
        // Credit counts only when it is being used and more than zero. A total of 100 with 30 of
        // credit asks 70; with 120 of credit it asks nothing and the box is left empty.
        Money credit = !useCredit || CreditOffered.ScaledUnits <= 0 ? Money.Zero(services.Currency) : CreditOffered;
        Money asked = total > credit ? total - credit : Money.Zero(services.Currency);

        string text = asked.ScaledUnits > 0 ? formatter.Editable(asked) : string.Empty;
        // Text that parses to the same amount, such as a different number of decimals, is not
        // overwritten, so the caret and the clerk's formatting stay put.
        if (text == paidText || (text.Length > 0 && SamePaidAmount(text, paidText)))
        {
            return;
        }

        // settingPaid marks this write as the page's own, so the setter does not treat it as the
        // clerk touching the box; finally clears the flag even if a handler throws.
        settingPaid = true;
        try
        {
            paidText = text;
            Notify(nameof(PaidText));
        }
        finally
        {
            settingPaid = false;
        }
    }

    /// <summary>
    /// How much of the bill could go on the supplier's standing credit rather than being paid now: the credit their
    /// account holds, up to the bill's total. Zero when credit cannot be applied, once the page is done, or when the
    /// preview is not one the credit can go against.
    /// </summary>
    private Money CreditOffered =>
        canApplyCredit && !isDone
        && preview is { Verdict: PurchaseVerdict.Applied or PurchaseVerdict.PaidExceedsTotal } offering
        && offering.BalanceNow is { Direction: BalanceDirection.CustomerOwes } balance
            ? (balance.Amount < offering.Total ? balance.Amount : offering.Total)
            : Money.Zero(services.Currency);

    /// <summary>
    /// How much credit would go against the bill once <paramref name="paid"/> is paid: what is left of the total,
    /// up to the credit offered.
    /// </summary>
    private Money CreditFor(Money paid)
    {
        // With no preview yet there is no total to set credit against.
        if (!useCredit || CreditOffered.ScaledUnits <= 0 || preview is not { } offering)
        {
            return Money.Zero(services.Currency);
        }

        // Credit covers only what payment leaves: a total of 100 with 80 paid and 50 offered puts
        // 20 on credit.
        Money left = offering.Total > paid ? offering.Total - paid : Money.Zero(services.Currency);
        return CreditOffered < left ? CreditOffered : left;
    }

    /// <summary>
    /// The plain-language sentence about what the save will do: what came in, from whom, and what happened about
    /// paying for it, read off the preview.
    /// </summary>
    private string BuildSentence()
    {
        if (Lines.Count == 0 || isDone)
        {
            return string.Empty;
        }

        string adds = AddsText();
        string supplier = selectedSupplier?.Title ?? Localiser.Text(QuickPurchaseStringKeys.SupplierFallback);

        // A paid box that cannot be read counts as nothing paid, so the sentence still forms.
        if (!TryReadPaid(out Money paid))
        {
            paid = Money.Zero(services.Currency);
        }

        // Where the page carries no cost, the sentence names only what came in and what was paid.
        if (!showsCost)
        {
            return paid.ScaledUnits <= 0
                ? Say(QuickPurchaseStringKeys.SentenceBasic,
                    ("adds", adds), ("supplier", supplier))
                : Say(QuickPurchaseStringKeys.SentenceBasicPaid,
                    ("adds", adds), ("supplier", supplier),
                    ("paid", formatter.Amount(paid)), ("how", HowText()));
        }

        // The sentence needs the preview's figures, so with no preview, or one saying there are no
        // lines, it stays empty.
        if (preview is not { Verdict: not PurchaseVerdict.NoLines })
        {
            return string.Empty;
        }

        string total = formatter.Amount(preview.Value.Total);
        string owedMore = formatter.Amount(preview.Value.OwedMore);

        // With nothing paid the sentence names the whole amount owed; with part paid, both the
        // paid amount and what is left; with nothing left owing, only how it was paid.
        return preview.Value.Paid.ScaledUnits == 0
            ? Say(QuickPurchaseStringKeys.SentencePaidNone,
                ("adds", adds), ("supplier", supplier), ("total", total), ("owed", owedMore))
            : preview.Value.OwedMore.ScaledUnits > 0
                ? Say(QuickPurchaseStringKeys.SentencePaidPart,
                    ("adds", adds), ("supplier", supplier), ("total", total),
                    ("paid", formatter.Amount(preview.Value.Paid)),
                    ("how", HowText()), ("owed", owedMore))
                : Say(QuickPurchaseStringKeys.SentencePaidAll,
                    ("adds", adds), ("supplier", supplier), ("total", total), ("how", HowText()));
    }

    /// <summary>
    /// How the paid part is named: by the chosen method and, where one is chosen, the account it is paid from.
    /// </summary>
    private string HowText()
    {
        if (selectedMethod is not { } method)
        {
            return string.Empty;
        }

        string account = selectedAccount?.Name ?? string.Empty;

        if (method.Method.IsCash)
        {
            return account.Length > 0
                ? Say(QuickPurchaseStringKeys.HowCash, ("account", account))
                : Localiser.Text(QuickPurchaseStringKeys.HowCashPlain);
        }

        return account.Length > 0
            ? Say(QuickPurchaseStringKeys.HowOther, ("method", method.Name), ("account", account))
            : Say(QuickPurchaseStringKeys.HowOtherPlain, ("method", method.Name));
    }

    /// <summary>
    /// The balance line: what the supplier is owed now and will be owed after the save, shown only when the bill
    /// leaves more owing and neither balance is in credit.
    /// </summary>
    private string BuildBalanceSentence(out InlineNoticeTone tone)
    {
        tone = InlineNoticeTone.Positive;

        if (isDone || !showsCost || !canSeeBalance
            || preview is not { Verdict: PurchaseVerdict.Applied or PurchaseVerdict.PaidExceedsTotal } offering)
        {
            return string.Empty;
        }

        // The balance line is only for bills that leave more owing while the supplier's account
        // stays in debit before and after; credit either side is left to the sentence.
        if (offering.OwedMore.ScaledUnits <= 0
            || offering.BalanceNow is not { } before
            || offering.BalanceAfter is not { } after
            || before.Direction == BalanceDirection.CustomerOwes
            || after.Direction == BalanceDirection.CustomerOwes)
        {
            return string.Empty;
        }

        tone = MoneySentence.ToneOf(MoneySentenceKind.OweMore);

        return MoneySentence.Compose(
            Localiser, MoneySentenceKind.OweMore, formatter.Amount(offering.OwedMore),
            formatter.Amount(before.Amount), formatter.Amount(after.Amount));
    }

    /// <summary>
    /// What the bill adds: the total quantity when every line counts in one unit, otherwise a count of products.
    /// </summary>
    private string AddsText()
    {
        Unit? unit = SingleUnit();

        // Quantities in different units cannot be summed, so mixed bills are counted in products.
        return unit is null
            ? Say(QuickPurchaseStringKeys.AddsProducts, ("count", formatter.Count(Lines.Count)))
            : formatter.Quantity(TotalQuantity(unit));
    }

    /// <summary>
    /// Fills one key's placeholders.
    /// </summary>
    private string Say(ResourceKey key, params (string Name, string Value)[] values) =>
        values.Length == 0 ? Localiser.Text(key) : Localiser.Text(key, Named(values));

    private static Dictionary<string, string> Named(
        params (string Name, string Value)[] values) =>
        values.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    private string GuardText(TalroVia.Application.Security.GuardVerdict verdict)
    {
        ILocaliser localiser = Localiser;
        ResourceKey key = verdict switch
        {
            TalroVia.Application.Security.GuardVerdict.PermissionDenied => QuickPurchaseStringKeys.VDenied,
            TalroVia.Application.Security.GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
            TalroVia.Application.Security.GuardVerdict.NotCoordinator => QuickPurchaseStringKeys.VNotCoordinator,
            _ => QuickPurchaseStringKeys.VOther,
        };

        return localiser.Text(key);
    }

    /// <summary>
    /// Marks the lines a save refused over lots or expiry dates and asks the view to focus the box on the first of
    /// them that needs fixing.
    /// </summary>
    private void MarkRefusedLines(PurchaseOutcome result)
    {
        if (result.Verdict == PurchaseVerdict.LotOrExpiryRequired)
        {
            LineBoxFocusEventArgs? landing = null;

            foreach (LotExpiryFinding finding in result.TrackingFindings ?? [])
            {
                // A finding pointing past the lines, as when lines changed after the save began,
                // is skipped.
                if (finding.Line < 0 || finding.Line >= Lines.Count)
                {
                    continue;
                }

                Lines[finding.Line].Refuse(
                    GoodsReceivedText.TrackingLine(Localiser, Lines[finding.Line].ProductName, finding));

                // Focus goes to the first finding that was in range; later findings still mark
                // their lines.
                landing ??= LineBoxFocusEventArgs.For(Lines[finding.Line], finding);
            }

            if (landing is not null)
            {
                LineBoxFocusRequested?.Invoke(this, landing);
            }

            return;
        }

        if (result.Verdict == PurchaseVerdict.LotExpiryDiffers
            && result.RefusedLine is { } pooled and >= 0 && pooled < Lines.Count)
        {
            Lines[pooled].Refuse(GoodsReceivedText.Save(Localiser, GoodsReceiptVerdict.LotOrExpiryRequired, Lines[pooled].ProductName));

            // The expiry box where the line shows one, otherwise its lot box.
            LineBoxFocusRequested?.Invoke(this, new LineBoxFocusEventArgs(
                Lines[pooled],
                Lines[pooled].ShowsExpiry ? LineBox.Expiry : LineBox.Lot));
        }
    }

    /// <summary>
    /// What one refused save says to the clerk.
    /// </summary>
    private string SaveText(PurchaseOutcome result)
    {
        return result.Verdict switch
        {
            PurchaseVerdict.SupplierRequired => Localiser.Text(QuickPurchaseStringKeys.VSupplierRequired),
            PurchaseVerdict.UnknownSupplier => Localiser.Text(QuickPurchaseStringKeys.VUnknownSupplier),
            PurchaseVerdict.NoLines => Localiser.Text(QuickPurchaseStringKeys.VNoLines),
            PurchaseVerdict.UnknownProduct => Localiser.Text(QuickPurchaseStringKeys.VUnknownProduct),
            PurchaseVerdict.LineIsNotStocked => Localiser.Text(QuickPurchaseStringKeys.VNotStocked),
            PurchaseVerdict.LineIsSerialTracked => Localiser.Text(QuickPurchaseStringKeys.VSerial),
            PurchaseVerdict.LotOrExpiryRequired => Localiser.Text(QuickPurchaseStringKeys.VLotExpiry),
            PurchaseVerdict.LotExpiryDiffers => Localiser.Text(GoodsReceivedStringKeys.VLotExpiryDiffersAny),
            PurchaseVerdict.DeviceCountDiffers => Localiser.Text(PurchaseDeviceStringKeys.RefusedDevicesQuick),
            PurchaseVerdict.DevicesRefused => Localiser.Text(PurchaseDeviceStringKeys.RefusedCountQuick),
            PurchaseVerdict.DevicesNotPermitted => Localiser.Text(PurchaseDeviceStringKeys.RefusedPermission),
            PurchaseVerdict.DevicesNotAvailable => Localiser.Text(PurchaseDeviceStringKeys.RefusedUnavailable),
            PurchaseVerdict.PackNotAvailable => Localiser.Text(PurchasePackStringKeys.VNotAvailableAny),
            PurchaseVerdict.PackInvalid => Localiser.Text(PurchasePackStringKeys.VInvalid),
            PurchaseVerdict.LineTotalInvalid => Localiser.Text(PurchasePackStringKeys.VTotal),
            PurchaseVerdict.PaidExceedsTotal => Localiser.Text(QuickPurchaseStringKeys.VPaidExceeds),
            PurchaseVerdict.NoNumberingSeries or PurchaseVerdict.NoReceiptSeries
                or PurchaseVerdict.NoPaymentSeries => Localiser.Text(QuickPurchaseStringKeys.VNoSeries),
            PurchaseVerdict.DrawerNotPermitted => Localiser.Text(QuickPurchaseStringKeys.VDrawer),
            PurchaseVerdict.ExceedsDrawer => Say(QuickPurchaseStringKeys.VExceedsDrawer,
                ("available", formatter.Amount(result.AvailableInDrawer ?? Money.Zero(services.Currency)))),
            PurchaseVerdict.InsufficientFunds => Localiser.Text(QuickPurchaseStringKeys.VInsufficient),

            _ => Localiser.Text(QuickPurchaseStringKeys.VOther),
        };
    }

    /// <summary>
    /// The bill as its lines price it now.
    /// </summary>
    private PurchaseTotals Totals()
    {
        List<PurchaseLine> lines = [];
        // Lines that cannot yet give a purchase line, for instance one without a usable quantity,
        // are left out of the totals.
        lines.AddRange(Lines.Select(line => line.ToPurchaseLine()).OfType<PurchaseLine>());

        return PurchaseTotals.From(lines, Money.Zero(services.Currency), services.Currency);
    }

    /// <summary>The one unit every line counts in, or <see langword="null"/> when they mix (nothing to add into).</summary>
    private Unit? SingleUnit()
    {
        Unit? first = null;

        foreach (ReceiptLineViewModel line in Lines)
        {
            if (first is null)
            {
                first = line.Product.BaseUnit;
                continue;
            }

            // The first line sets the unit; a single mismatch makes the bill mixed. No lines gives
            // null.
            if (!first.Equals(line.Product.BaseUnit))
            {
                return null;
            }
        }

        return first;
    }

    private Quantity TotalQuantity(Unit unit)
    {
        Quantity total = Quantity.Zero(unit);

        foreach (ReceiptLineViewModel line in Lines)
        {
            // Blank or zero quantities add nothing, so a line half-typed does not stop the sum.
            if (line.TypedQuantity is { } quantity && quantity.ScaledUnits > 0)
            {
                total += quantity;
            }
        }

        return PackEntry.InOwnUnit(total, Lines.Select(static line => line.SelectedPackChoice is { IsOwn: true } own ? own.EntryUnit : null));
    }

    /// <summary>
    /// The supplier's facts for one product, read off the screen thread; <see langword="null"/> when the read is not
    /// allowed or returns nothing for the product.
    /// </summary>
    private async Task<PurchaseLineFacts?> SupplierFactsAsync(Guid productUid, CancellationToken cancellationToken)
    {
        Guid supplier = SupplierForReads();
        // The actor, supplier and location are taken on the screen thread before the read moves
        // off it.
        TalroVia.Application.Security.UserActor actor = services.Actors.BeginActionAs();
        Guid location = services.LocationUid();
        TalroVia.Application.Security.GuardedOutcome<IReadOnlyList<PurchaseLineFacts>> read =
            await Task.Run(() => services.Purchasing.LineFacts.InvokeAsync(
                actor,
                new PurchaseLineFactsQuery(supplier, location, [productUid]),
                cancellationToken), cancellationToken).ConfigureAwait(true);

        // A refused read and an allowed one that does not include the product both give null.
        return read.Verdict == TalroVia.Application.Security.GuardVerdict.Executed
            ? (read.Result ?? []).FirstOrDefault(row => row.ProductUid == productUid)
            : null;
    }
}
