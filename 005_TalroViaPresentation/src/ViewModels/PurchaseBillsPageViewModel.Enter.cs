/*
 * Runs the entry of a supplier's bill against the goods receipts it covers. An entry starts from a
 * waiting row or a receipt uid. The receipt is checked as billable, then BeginEnterAsync clears
 * the editor, records the supplier and first receipt, and asks the billing service for a preview.
 * The preview prices the lines, sets the due date and finds any duplicate. After that, typed
 * prices re-price their own line locally, and totals are summed from EnterLines. Save checks every
 * price and sends one command under an idempotency key, which persists until ResetEditor runs.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

// Entering a supplier's bill against the goods receipts it covers: the bill's number, date and note, the
// receipts matched, a price per received line, the difference from what was receipted, and Save.
public sealed partial class PurchaseBillsPageViewModel
{
    /// <summary>
    /// Receipts on the bill, in the order added; AddReceiptAsync keeps duplicates out, and
    /// PaintMatch uses this list to hide receipts already on the bill.
    /// </summary>
    private readonly List<Guid> enterReceipts = [];
    /// <summary>
    /// Guid.Empty means no supplier; TheirNumber then skips the duplicate lookup and
    /// ToggleMatchAsync skips the read.
    /// </summary>
    private Guid enterSupplierUid;
    private string enterSupplierName = string.Empty;
    /// <summary>
    /// The surface LeaveEditorAsync goes back to; RememberReturn never records Enter here, so
    /// re-entering from the editor keeps the first origin.
    /// </summary>
    private PurchaseBillsSurface returnTo = PurchaseBillsSurface.List;
    /// <summary>
    /// The last preview answer; it feeds DueOn and the number OpenEarlierBillAsync searches for,
    /// and it is null after ResetEditor.
    /// </summary>
    private BillPreview? preview;
    /// <summary>
    /// The last read of this supplier's waiting receipts, kept so PaintMatch can filter it again
    /// after a receipt is added or the language changes.
    /// </summary>
    private GoodsReceiptListPage? lastMatch;

    /// <summary>The idempotency key of the current save intent; kept across retries until the editor is left or saved.</summary>
    private Guid? clientKey;

    private bool matchOpen;
    private string theirNumber = string.Empty;
    private DateOnly billDate;
    private string note = string.Empty;
    private string enterRefusal = string.Empty;
    /// <summary>
    /// Recomputed on each change of TheirNumber; empty means no earlier bill was found or no lookup
    /// was made.
    /// </summary>
    private string earlierBill = string.Empty;

    /// <summary>
    /// One line per priced item from the latest preview; each line's Price field is subscribed to
    /// OnLinePriceChanged, and every clear detaches those handlers first.
    /// </summary>
    public ObservableCollection<EnterBillLineViewModel> EnterLines { get; } = [];
    public ObservableCollection<MatchChoiceViewModel> MatchChoices { get; } = [];

    /// <summary>The supplier whose bill is being entered.</summary>
    public string EnterSupplier => enterSupplierName;

    /// <summary>The receipts this bill is entered against.</summary>
    public IReadOnlyList<Guid> EnterReceipts => enterReceipts;

    /// <summary>The supplier's own bill number.</summary>
    public string TheirNumber
    {
        get => theirNumber;
        set
        {
            // A null turns into empty so the comparison and the Trim calls below never see null.
            value ??= string.Empty;
            if (theirNumber == value)
                return;
            theirNumber = value;
            // An earlier bill of this supplier with the same number is named before Save.
            earlierBill = value.Trim().Length > 0 && enterSupplierUid != Guid.Empty
                ? services.Sources.EarlierBillWith(enterSupplierUid, value.Trim())
                : string.Empty;
            Notify();
            // CanFindTheBill depends on the typed number, so it is raised with it.
            Notify(nameof(CanFindTheBill));
            Notify(nameof(EarlierBill));
            Notify(nameof(HasEarlierBill));
        }
    }

    public DateOnly BillDate
    {
        get => billDate;
        // The due date depends on the bill date, so a change re-previews when receipts are on the
        // bill; the task is started and not awaited.
        set { if (billDate != value) { billDate = value; Notify(); if (enterReceipts.Count > 0) _ = PreviewAsync(); } }
    }

    /// <summary>The bill date box's rule, in the shop's date format.</summary>
    public IInputRule DateRule => InputRules.Date(services.Formatter.Profile);

    public string Note
    {
        get => note;
        set { if (note != value) { note = value ?? string.Empty; Notify(); } }
    }

    /// <summary>The entry opens on the supplier's bill number while none is typed.</summary>
    public bool CanFindTheBill => IsEnter && theirNumber.Trim().Length == 0;

    /// <summary>The supplier's earlier bill with the typed number; empty when there is none.</summary>
    public string EarlierBill => earlierBill;
    public bool HasEarlierBill => earlierBill.Length > 0;

    public bool IsMatchOpen => matchOpen;

    /// <summary>How many receipts this bill is matched to.</summary>
    public string MatchedText => enterReceipts.Count == 1
        ? services.Localiser.Text(PurchaseBillsStringKeys.MatchedOne,
            PurchaseBillWords.Named("number", EnterLines.FirstOrDefault()?.ReceiptNumber ?? string.Empty))
        : services.Localiser.Plural(PurchaseBillsStringKeys.MatchedMany, enterReceipts.Count,
            PurchaseBillWords.Count(services.Formatter, enterReceipts.Count));

    /// <summary>
    /// Both totals are empty until a preview has painted lines, so nothing shows before pricing.
    /// </summary>
    public string TotalReceipt => EnterLines.Count == 0 ? string.Empty : services.Formatter.Amount(ReceiptsValue());
    public string TotalBill => EnterLines.Count == 0 ? string.Empty : services.Formatter.Amount(BillValue());

    public string TotalDifference
    {
        get
        {
            if (EnterLines.Count == 0)
                return string.Empty;
            // The difference is bill minus receipts. Bill 105.00 against receipts 100.00 gives
            // DiffPlus with 5.00; the minus branch negates, so the amount shows unsigned; zero
            // shows plain.
            Money difference = BillValue() - ReceiptsValue();
            return difference.ScaledUnits switch
            {
                > 0 => services.Localiser.Text(PurchaseBillsStringKeys.DiffPlus, PurchaseBillWords.Named("amount", services.Formatter.AmountPlain(difference))),
                < 0 => services.Localiser.Text(PurchaseBillsStringKeys.DiffMinus, PurchaseBillWords.Named("amount", services.Formatter.AmountPlain(-difference))),
                _ => services.Formatter.AmountPlain(difference),
            };
        }
    }

    /// <summary>When the bill falls due by the supplier's terms.</summary>
    public string DueOn => preview?.DueOn is { } due
        ? services.Formatter.BusinessDate(due)
        : services.Localiser.Text(PurchaseBillsStringKeys.EnterTermsNone);

    /// <summary>Why the bill cannot be entered as it stands.</summary>
    public string EnterRefusal => enterRefusal;
    public bool HasEnterRefusal => enterRefusal.Length > 0;

    /// <summary>Enters the supplier's bill for a waiting receipt.</summary>
    public Task EnterTheirBillAsync(WaitingReceiptRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Without the create permission the call does nothing.
        if (!CanEnter)
            return Task.CompletedTask;
        // A row from the last waiting read already carries its supplier; any other row is read
        // first through EnterForReceiptAsync.
        return waitingByUid.TryGetValue(row.Uid, out var receipt)
            ? BeginEnterAsync(receipt.SupplierUid, receipt.SupplierName, receipt.ReceiptUid)
            : EnterForReceiptAsync(row.Uid);
    }

    /// <summary>Enters the supplier's bill for one receipt, read first to learn its supplier and whether it can be billed.</summary>
    public async Task EnterForReceiptAsync(Guid receiptUid)
    {
        if (!CanEnter)
            return;
        // Called before Show so the surface being left is what is recorded.
        RememberReturn();
        Show(PurchaseBillsSurface.Enter);
        // ConfigureAwait(true) keeps the continuation on the captured context, since what follows
        // updates bound collections.
        var outcome = await services.Receipt.InvokeAsync(services.Actors.BeginActionAs(),
            new GoodsReceiptReference(receiptUid)).ConfigureAwait(true);
        // When the guard refuses, the editor is cleared and the refusal shown, while the surface
        // stays on Enter.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            ResetEditor();
            SetEnterRefusal(services.Localiser.Text(PurchaseBillsStringKeys.RefuseNotPermitted));
            return;
        }

        var receipt = outcome.Result;
        // The checks run in order and the first match wins; for example, a voided receipt that
        // also carries a bill number reports voided.
        ResourceKey? blocked = receipt is null ? PurchaseBillsStringKeys.EnterReceiptGone
            : receipt.Voided is not null ? PurchaseBillsStringKeys.EnterReceiptVoided
            : receipt.NoBillExpected ? PurchaseBillsStringKeys.EnterReceiptNoBill
            : receipt.BillNumber is { Length: > 0 } ? PurchaseBillsStringKeys.EnterReceiptBilled
            : null;
        if (blocked is { } key)
        {
            ResetEditor();
            SetEnterRefusal(services.Localiser.Text(key,
                PurchaseBillWords.Named("number", receipt?.BillNumber ?? receipt?.DocumentNumber ?? string.Empty)));
            return;
        }

        // The receipt cannot be null here, since a null receipt set the gone refusal above.
        await BeginEnterAsync(receipt!.SupplierUid, receipt.SupplierName, receipt.ReceiptUid).ConfigureAwait(true);
    }

    private async Task BeginEnterAsync(Guid supplierUid, string supplierName, Guid receiptUid)
    {
        RememberReturn();
        Show(PurchaseBillsSurface.Enter);
        // Cleared after Show, so a previous entry's lines, key and typed fields go; the bill date
        // becomes today.
        ResetEditor();
        enterSupplierUid = supplierUid;
        enterSupplierName = supplierName;
        enterReceipts.Add(receiptUid);
        Notify(nameof(EnterSupplier));
        await PreviewAsync().ConfigureAwait(true);
    }

    /// <summary>Opens or closes the list of the supplier's other waiting receipts.</summary>
    public async Task ToggleMatchAsync()
    {
        // Closing returns without reading; the supplier's waiting receipts are read only on
        // opening with a supplier set.
        matchOpen = !matchOpen;
        Notify(nameof(IsMatchOpen));
        if (!matchOpen || enterSupplierUid == Guid.Empty)
            return;

        var outcome = await services.Receipts.InvokeAsync(services.Actors.BeginActionAs(),
            new GoodsReceiptQuery { SupplierUid = enterSupplierUid, WaitingForBillOnly = true, Limit = PageSize }).ConfigureAwait(true);
        // A refused read leaves lastMatch null, so PaintMatch shows no choices and no refusal text
        // is set.
        lastMatch = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        PaintMatch();
    }

    /// <summary>Adds another of the supplier's receipts to the bill, keeping the prices typed so far.</summary>
    public async Task AddReceiptAsync(Guid receiptUid)
    {
        if (enterReceipts.Contains(receiptUid))
            return;
        enterReceipts.Add(receiptUid);
        // Closing and repainting drops the receipt just added from the choices.
        matchOpen = false;
        Notify(nameof(IsMatchOpen));
        PaintMatch();
        await PreviewAsync().ConfigureAwait(true);
    }

    /// <summary>Prices the bill against its receipts (lines, totals, due date, duplicate check).</summary>
    public async Task PreviewAsync()
    {
        // Only prices that read are sent, so typed prices survive a re-preview while unreadable
        // ones are left out of the question.
        var prices = TypedPrices();
        var outcome = await services.Billing.Preview.InvokeAsync(services.Actors.BeginActionAs(),
            new BillPreviewQuestion(enterSupplierUid, [.. enterReceipts], prices, billDate)).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SetEnterRefusal(services.Localiser.Text(PurchaseBillsStringKeys.RefuseNotPermitted));
            return;
        }

        var result = outcome.Result;
        // A verdict other than Applied still stores the preview and paints its lines; only the
        // refusal text differs.
        SetEnterRefusal(result.Verdict == EnterBillVerdict.Applied
            ? string.Empty
            : RefusalFor(result.Verdict, result.BlockingBillNumber));
        preview = result;
        // An answer with no items keeps the current lines; otherwise the line view models are
        // replaced by ones built from the priced items.
        if (result.Items.Count > 0)
            PaintEnterLines(result.Items);
        NotifyEnter();
    }

    /// <summary>Saves the bill; on success the saved bill opens.</summary>
    public async Task<bool> SaveAsync()
    {
        if (!IsEnter || EnterLines.Count == 0)
            return false;

        var prices = new List<BillLinePrice>(EnterLines.Count);
        bool allPriced = true;
        // Every line is checked, without stopping at the first failure, so each unreadable price
        // gets its own problem mark.
        foreach (var line in EnterLines)
        {
            bool priced = line.TryPrice(services.Currency, out var price);
            line.ShowProblem(!priced);
            if (priced)
                prices.Add(price);
            allPriced &= priced;
        }
        if (!allPriced)
        {
            SetEnterRefusal(services.Localiser.Text(PurchaseBillsStringKeys.EnterLineProblem));
            return false;
        }

        // Created once per save intent and reused on retry after a refusal, so the service can
        // recognise a repeated save; ResetEditor clears it.
        clientKey ??= services.NewClientKey();
        var command = new EnterBill(clientKey.Value, enterSupplierUid, [.. enterReceipts], theirNumber.Trim(), billDate,
            prices, note.Trim());
        var outcome = await services.Billing.Enter.InvokeAsync(services.Actors.BeginActionAs(), command).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            SetEnterRefusal(services.Localiser.Text(PurchaseBillsStringKeys.RefuseNotPermitted));
            return false;
        }
        // The bill was not applied; the key stays for the next attempt.
        if (!outcome.Result.Applied)
        {
            SetEnterRefusal(RefusalFor(outcome.Result.Verdict, outcome.Result.BlockingBillNumber));
            return false;
        }

        var saved = outcome.Result;
        // Clearing before opening the saved bill also drops the key, so the next bill gets a fresh
        // one.
        ResetEditor();
        SetNotice(services.Localiser.Text(PurchaseBillsStringKeys.NoticeSaved, PurchaseBillWords.Named("number", saved.DocumentNumber)));
        await OpenBillAsync(saved.BillUid).ConfigureAwait(true);
        return true;
    }

    /// <summary>Leaves the entry for where it was opened from, dropping what was typed.</summary>
    public Task LeaveEditorAsync()
    {
        // Both the origin and the open bill are captured before ResetEditor runs.
        var back = returnTo;
        var billUid = bill?.Row.BillUid;
        ResetEditor();
        return back switch
        {
            PurchaseBillsSurface.Waiting => OpenWaitingAsync(),
            PurchaseBillsSurface.ToPay => OpenToPayAsync(),
            PurchaseBillsSurface.Bill when billUid is { } uid => OpenBillAsync(uid),
            _ => BackToListAsync(),
        };
    }

    /// <summary>Opens the supplier's earlier bill with the same number, found through the list's search.</summary>
    public async Task OpenEarlierBillAsync()
    {
        // The preview's duplicate document number is preferred; the typed number is the fallback.
        string number = preview?.DuplicateOfDocumentNumber is { Length: > 0 } duplicate ? duplicate : theirNumber.Trim();
        if (number.Length == 0)
            return;
        // Looked up before ResetEditor clears enterSupplierUid; a result whose Uid is empty sets
        // no supplier filter.
        var supplier = Suppliers.FirstOrDefault(each => each.Uid == enterSupplierUid);
        ResetEditor();
        SearchText = number;
        SupplierFilter = supplier.Uid == Guid.Empty ? null : supplier;
        await BackToListAsync().ConfigureAwait(true);
        // Exactly one match opens that bill directly; otherwise the searched list stays on screen.
        if (Rows.Count == 1)
            await OpenBillAsync(Rows[0].Uid).ConfigureAwait(true);
    }

    private void RememberReturn()
    {
        // Enter is never a return target, so leaving the editor cannot lead back into it.
        if (surface != PurchaseBillsSurface.Enter)
            returnTo = surface;
    }

    private IReadOnlyList<BillLinePrice> TypedPrices()
    {
        var prices = new List<BillLinePrice>(EnterLines.Count);
        foreach (var line in EnterLines)
        {
            if (line.TryPrice(services.Currency, out var price))
                prices.Add(price);
        }
        return prices;
    }

    private Money ReceiptsValue()
    {
        Money sum = Money.Zero(services.Currency);
        foreach (var line in EnterLines)
            sum += line.Source.ReceiptLineTotal;
        return sum;
    }

    /// <summary>The bill's total at the typed prices; a line whose price will not read counts at its receipt value.</summary>
    private Money BillValue()
    {
        Money sum = Money.Zero(services.Currency);
        foreach (var line in EnterLines)
            sum += line.TryPrice(services.Currency, out var price) ? line.PricedAt(price).BillLineTotal : line.Source.ReceiptLineTotal;
        return sum;
    }

    private void PaintEnterLines(IReadOnlyList<PricedBillLine> priced)
    {
        // Handlers are detached before clearing so discarded lines no longer call back.
        foreach (var line in EnterLines)
            line.Price.PropertyChanged -= OnLinePriceChanged;
        EnterLines.Clear();
        foreach (var each in priced)
        {
            var line = new EnterBillLineViewModel(each, services.Formatter, services.Localiser, UnitNames);
            line.Price.PropertyChanged += OnLinePriceChanged;
            EnterLines.Add(line);
        }
    }

    /// <summary>A typed price re-prices its own line at once, so the difference shows while typing.</summary>
    private void OnLinePriceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the typed text re-prices the line.
        if (e.PropertyName != nameof(InputField.Text))
            return;
        // The sender is the line's Price field, so the line is found by reference.
        var line = EnterLines.FirstOrDefault(each => ReferenceEquals(each.Price, sender));
        if (line is null)
            return;
        if (line.TryPrice(services.Currency, out var price))
        {
            line.ShowProblem(false);
            // Re-priced locally without the service, so the difference shows while typing.
            line.Apply(line.PricedAt(price));
        }
        else
        {
            line.ShowProblem(true);
        }
        Notify(nameof(TotalBill));
        Notify(nameof(TotalDifference));
        Notify(nameof(HasDifferences));
    }

    private void PaintMatch()
    {
        // Rebuilt from lastMatch, leaving out receipts already on the bill.
        MatchChoices.Clear();
        if (lastMatch is null)
            return;
        foreach (var row in lastMatch.Items.Where(row => !enterReceipts.Contains(row.ReceiptUid)))
            MatchChoices.Add(new MatchChoiceViewModel(row, services.Formatter, services.Localiser));
    }

    /// <summary>
    /// On a language change the typed prices stay: only the match choices and the editor's words are read
    /// again, the lines keep their fields.
    /// </summary>
    private void PaintEnter() => PaintMatch();

    private void ResetEditor()
    {
        foreach (var line in EnterLines)
            line.Price.PropertyChanged -= OnLinePriceChanged;
        EnterLines.Clear();
        MatchChoices.Clear();
        enterReceipts.Clear();
        enterSupplierUid = Guid.Empty;
        enterSupplierName = string.Empty;
        preview = null;
        lastMatch = null;
        clientKey = null;
        matchOpen = false;
        theirNumber = string.Empty;
        earlierBill = string.Empty;
        note = string.Empty;
        // Assigned to the field, not through the setter, so no preview is started.
        billDate = services.Today();
        enterRefusal = string.Empty;
        NotifyEnter();
    }

    private void SetEnterRefusal(string text)
    {
        enterRefusal = text;
        Notify(nameof(EnterRefusal));
        Notify(nameof(HasEnterRefusal));
    }

    private string RefusalFor(EnterBillVerdict verdict, string blockingBillNumber)
    {
        // Several verdicts share one text, and any verdict not listed falls to RefuseFailed.
        ResourceKey key = verdict switch
        {
            EnterBillVerdict.SupplierRequired or EnterBillVerdict.UnknownSupplier => PurchaseBillsStringKeys.RefuseSupplier,
            EnterBillVerdict.NoReceipts => PurchaseBillsStringKeys.RefuseNoReceipts,
            EnterBillVerdict.UnknownReceipt or EnterBillVerdict.UnknownReceiptLine => PurchaseBillsStringKeys.RefuseUnknownReceipt,
            EnterBillVerdict.ReceiptOfAnotherSupplier => PurchaseBillsStringKeys.RefuseOtherSupplier,
            EnterBillVerdict.ReceiptVoided => PurchaseBillsStringKeys.RefuseVoided,
            EnterBillVerdict.ReceiptAlreadyBilled => PurchaseBillsStringKeys.RefuseBilled,
            EnterBillVerdict.ReceiptNotBillable => PurchaseBillsStringKeys.RefuseNotBillable,
            EnterBillVerdict.ReceiptsAtDifferentLocations => PurchaseBillsStringKeys.RefusePlaces,
            EnterBillVerdict.ReceiptNamedTwice => PurchaseBillsStringKeys.RefuseNamedTwice,
            EnterBillVerdict.PriceNegative or EnterBillVerdict.LineTotalInvalid => PurchaseBillsStringKeys.RefusePriceNegative,
            EnterBillVerdict.DoesNotReconcile => PurchaseBillsStringKeys.RefuseReconcile,
            EnterBillVerdict.NoNumberingSeries or EnterBillVerdict.NoPaymentSeries => PurchaseBillsStringKeys.RefuseSeries,
            EnterBillVerdict.InsufficientFunds or EnterBillVerdict.ExceedsDrawer
                or EnterBillVerdict.PaidExceedsTotal or EnterBillVerdict.DrawerNotPermitted => PurchaseBillsStringKeys.RefuseInsufficient,
            _ => PurchaseBillsStringKeys.RefuseFailed,
        };
        // The blocking bill number fills the number placeholder whatever key was chosen.
        return services.Localiser.Text(key, PurchaseBillWords.Named("number", blockingBillNumber));
    }

    private void NotifyEnter()
    {
        // Raises every editor property after bulk changes, such as a reset or a preview, that
        // bypass the setters.
        Notify(nameof(EnterSupplier));
        Notify(nameof(TheirNumber));
        Notify(nameof(BillDate));
        Notify(nameof(Note));
        Notify(nameof(CanFindTheBill));
        Notify(nameof(EarlierBill));
        Notify(nameof(HasEarlierBill));
        Notify(nameof(IsMatchOpen));
        Notify(nameof(MatchedText));
        Notify(nameof(TotalReceipt));
        Notify(nameof(TotalBill));
        Notify(nameof(TotalDifference));
        Notify(nameof(DueOn));
        Notify(nameof(EnterRefusal));
        Notify(nameof(HasEnterRefusal));
        Notify(nameof(HasDifferences));
    }
}
