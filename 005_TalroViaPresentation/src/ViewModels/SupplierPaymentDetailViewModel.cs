/*
 * Shows one supplier payment and lets the user print its voucher or void it. OpenAsync loads a
 * payment row off the calling thread and stores it in a single shared field. Resolve turns that
 * row into every label, fact, bill row and void-dialog text the page binds to. Print and void read
 * that same row. A generation counter makes a late result from an older load get dropped, and an
 * isBusy flag lets only one void run at a time. After a successful void, the payment is reloaded
 * through OpenAsync and Voided is raised.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;
using System.Collections.ObjectModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The detail of one supplier payment (or one reversal): who recorded it,
/// when, where the money came from and the bills it cleared. Printing is
/// available while the payment stands; voiding is offered behind the void
/// permission.</summary>
[EditionFeature(Feature.SupplierPayments)]
public sealed class SupplierPaymentDetailViewModel : LocalisedViewModel
{
    private readonly SupplierPaymentsServices services;
    private readonly Func<PurchasesIntent, bool> route;
    private readonly Func<NavigationDestination, bool> canNavigate;

    /// <summary>
    /// The payment being shown; null means nothing is open, and Resolve then blanks every derived
    /// text.
    /// </summary>
    private SupplierPaymentRow? row;
    private PagedRows<PaymentBillRowViewModel> billPaging = new();
    private VoidReasonDialogViewModel? voidPrompt;
    private bool isVoidOpen;
    private bool isBusy;
    /// <summary>
    /// Bumped by every OpenAsync and Close. A load only applies its result if the counter has not
    /// moved while it waited.
    /// </summary>
    private int generation;

    public SupplierPaymentDetailViewModel(
        SupplierPaymentsServices services,
        Func<PurchasesIntent, bool> route,
        Func<NavigationDestination, bool> canNavigate)
    {
        this.services = services ?? throw new ArgumentNullException(nameof(services));
        this.route = route ?? throw new ArgumentNullException(nameof(route));
        this.canNavigate = canNavigate ?? throw new ArgumentNullException(nameof(canNavigate));
        // Resolved once here with no row, so the shared labels and the void-keep text exist before
        // any payment is opened.
        Resolve();
    }

    public event EventHandler? Closed;
    /// <summary>The payment was voided; carries its document number.</summary>
    public event EventHandler<string>? Voided;

    public bool IsOpen { get; private set; }

    /// <summary>Which payment this page shows; empty when none is open.</summary>
    public Guid PaymentUid => row?.PaymentUid ?? Guid.Empty;
    public TableChromeText TableChrome { get; private set; } = default!;
    public IReadOnlyDictionary<string, string> Words { get; private set; }
        = new Dictionary<string, string>();
    public string EscapeKey { get; private set; } = string.Empty;

    public string Number { get; private set; } = string.Empty;
    public string Status { get; private set; } = string.Empty;
    public StatusTone StatusTone { get; private set; } = StatusTone.Positive;
    public string Aside { get; private set; } = string.Empty;
    public string FooterText { get; private set; } = string.Empty;
    public string FooterNote { get; private set; } = string.Empty;
    public IReadOnlyList<IdentityCell> Facts { get; private set; } = Array.Empty<IdentityCell>();
    public PagedRows<PaymentBillRowViewModel> BillPaging => billPaging;
    public ObservableCollection<PaymentBillRowViewModel> Bills => billPaging.Page;
    public bool HasBills => billPaging.TotalRows > 0;
    public string NoBillsText { get; private set; } = string.Empty;
    public string ClearedSummary { get; private set; } = string.Empty;
    public string SupplierName => row?.SupplierName ?? string.Empty;
    /// <summary>
    /// Needs a loaded row as well as navigation rights, because OpenSupplier routes by the row's
    /// supplier.
    /// </summary>
    public bool CanOpenSupplier => row is not null
        && canNavigate(NavigationDestination.PurchasesSuppliers);
    public bool CanOpenBills => canNavigate(NavigationDestination.PurchasesBills);
    /// <summary>There is no voucher for a reversal or a credit note.</summary>
    public bool CanPrint => row is { IsReversal: false, IsCredit: false };
    /// <summary>Undoing a payment reverses money and re-opens debt, so it stays
    /// behind the void permission and off a reversal, a voided payment and one
    /// that came from a trade-in.</summary>
    public bool CanVoid => row is { IsReversal: false, IsVoided: false, TradeInSaleNumber.Length: 0 }
        && services.Permissions.Has(Permissions.PurchaseBillVoid);
    /// <summary>Names the trade-in sale a standing payment came from.</summary>
    public string TradeInNote => row is { IsReversal: false, IsVoided: false, TradeInSaleNumber.Length: > 0 }
        ? services.Localiser.Text(TradeInUndoStringKeys.CameFromTradeIn,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sale"] = row.TradeInSaleNumber,
            })
        : string.Empty;
    /// <summary>
    /// Mirrors the trade-in case CanVoid excludes: a standing payment from a trade-in shows this
    /// note instead of a void action.
    /// </summary>
    public bool HasTradeInNote => TradeInNote.Length > 0;
    public bool IsVoidOpen => isVoidOpen;
    public VoidReasonDialogViewModel? VoidPrompt => voidPrompt;
    public string RequiredText => services.Localiser.Text(CommonStringKeys.Required);
    public string VoidTitle { get; private set; } = string.Empty;
    public string VoidQuestion { get; private set; } = string.Empty;
    public string VoidConsequence { get; private set; } = string.Empty;
    public string VoidKeep { get; private set; } = string.Empty;
    public IReadOnlyList<ReasonChoice> VoidReasons { get; private set; } = Array.Empty<ReasonChoice>();
    public string VoidRefusal => voidRefusal;
    public bool HasVoidRefusal => voidRefusal.Length > 0;
    private string voidRefusal = string.Empty;

    public async Task<bool> OpenAsync(Guid paymentUid)
    {
        // Claims a new generation before waiting. If payment A is opened (generation 1) and then B
        // (generation 2), A's lookup returns with mine = 1 ≠ 2 and is ignored, leaving B on
        // screen.
        int mine = ++generation;
        // The acting user is taken on the calling thread before the lookup moves to the thread
        // pool.
        UserActor actor = services.Actors.BeginActionAs();
        // ConfigureAwait(true) resumes on the captured context, so the state changes below happen
        // there rather than on the pool thread.
        GuardedOutcome<SupplierPaymentRow> outcome = await Task.Run(
                () => services.One.InvokeAsync(actor, paymentUid))
            .ConfigureAwait(true);
        if (mine != generation) return false;
        // Two failures are told apart: a guard refusal gives the Refused warning, while an
        // executed lookup with no row gives DetailNotFound.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } shown)
        {
            row = null;
            IsOpen = false;
            services.Notifier.Warning(services.Localiser.Text(
                outcome.Verdict == GuardVerdict.Executed
                    ? SupplierPaymentsStringKeys.DetailNotFound
                    : SupplierPaymentsStringKeys.Refused));
            Refresh();
            return false;
        }

        row = shown;
        IsOpen = true;
        // A newly opened payment starts clean: paging is cleared and any open void dialog or
        // refusal left from the previous payment is dropped.
        billPaging.Clear();
        voidRefusal = string.Empty;
        isVoidOpen = false;
        voidPrompt = null;
        Refresh();
        return true;
    }

    public void Close()
    {
        // Closing twice is a no-op, so Closed is raised only once per open.
        if (!IsOpen) return;
        // Invalidates any OpenAsync still waiting, so a late result cannot reopen the page after
        // Close.
        ++generation;
        IsOpen = false;
        row = null;
        isVoidOpen = false;
        voidPrompt = null;
        Refresh();
        // Raised after the state is cleared, so handlers see a closed page.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Open the supplier who was paid.</summary>
    public bool OpenSupplier()
        => row is not null && route(PurchasesIntent.Supplier(row.SupplierUid));

    /// <summary>Open one of the bills the payment cleared.</summary>
    public bool OpenBill(Guid billUid) => route(PurchasesIntent.Bill(billUid));

    /// <summary>Renders the payment voucher, dated the payment's business day,
    /// saves it and opens it. The voucher names the account the money left.</summary>
    public async Task PrintAsync(CancellationToken cancellationToken = default)
    {
        // Works on a snapshot of the row, so a Close or reopen during the awaits below cannot
        // change which payment is printed. The checks repeat CanPrint.
        SupplierPaymentRow? shown = row;
        if (shown is null || shown.IsReversal || shown.IsCredit) return;
        try
        {
            PaymentVoucherPdfInput input = new()
            {
                Business = services.Sources.Business(),
                Number = shown.DocumentNumber, Date = shown.BusinessDay,
                Supplier = services.Sources.Party(shown.SupplierUid),
                Amount = shown.Amount, Method = shown.MethodName,
                PaidFrom = PaidFrom(shown), Reference = shown.Reference,
                Cleared = shown.Bills.Select(line => new PurchaseClearedBill(
                    line.BillNumber, line.Applied)).ToList(),
                AdvanceKept = shown.Advance, Note = shown.Note,
                PreparedBy = shown.ByName, PreparedAt = shown.OccurredAtUtc,
                PrintedAt = services.Now(),
            };
            PurchasePdfResult pdf = services.Pdf.RenderVoucher(input);
            if (!pdf.IsRendered)
            {
                // Each unsupported character appears once in the message: items carrying "x", "x"
                // and "y" produce "xy".
                List<string> characters = [.. pdf.Unsupported
                    .Select(item => item.Characters).Distinct()];
                services.Notifier.Danger(services.Localiser.Text(
                    SupplierPaymentsStringKeys.PrintUnsupported, new Dictionary<string, string>
                    {
                        ["characters"] = string.Concat(characters),
                    }));
                return;
            }

            // The saved file is opened only if saving worked; otherwise the user gets PrintFailed
            // and nothing is opened.
            PurchaseDocumentFileResult file = await services.Files
                .SaveAsync(pdf, cancellationToken).ConfigureAwait(true);
            if (!file.Saved)
            {
                services.Notifier.Danger(services.Localiser.Text(
                    SupplierPaymentsStringKeys.PrintFailed));
                return;
            }

            // The result of opening the file is ignored, so the saved notice is shown even if no
            // viewer opened it.
            _ = await services.Files.OpenAsync(file.Path, cancellationToken)
                .ConfigureAwait(true);
            services.Notifier.Info(services.Localiser.Text(
                SupplierPaymentsStringKeys.PrintSaved, new Dictionary<string, string>
                {
                    ["file"] = file.FileName, ["folder"] = file.Folder,
                }));
        }
        catch (ArgumentException)
        {
            // Only ArgumentException is turned into the PrintNotAvailable notice; any other
            // exception leaves this method.
            services.Notifier.Danger(services.Localiser.Text(
                SupplierPaymentsStringKeys.PrintNotAvailable));
        }
    }

    public void BeginVoid()
    {
        // Opening is refused without void rights or while a dialog is already up, so only one
        // prompt exists at a time.
        if (!CanVoid || isVoidOpen) return;
        voidRefusal = string.Empty;
        isVoidOpen = true;
        // Built from the texts Resolve prepared for the current row. Words must contain
        // "detail_void", or the indexer throws. Confirm runs ConfirmVoidAsync with no cancellation
        // token, and cancel runs KeepPayment.
        voidPrompt = new VoidReasonDialogViewModel(
            VoidTitle, VoidQuestion + " " + VoidConsequence, Words["detail_void"],
            VoidKeep, services.Localiser.Text(PurchasesStringKeys.VoidReasonLabel),
            services.Localiser.Text(PurchasesStringKeys.VoidNeedsReason),
            services.Localiser.Text(SetupPartsStringKeys.ConsequenceFailed),
            VoidReasons, reason => ConfirmVoidAsync(reason), KeepPayment);
        Refresh();
    }

    public void KeepPayment()
    {
        // Ignored while a void is in flight, so the dialog cannot be dismissed from under a
        // running ConfirmVoidAsync.
        if (!isVoidOpen || isBusy) return;
        isVoidOpen = false;
        voidPrompt = null;
        voidRefusal = string.Empty;
        Refresh();
    }

    /// <summary>Void the open payment with the chosen reason; on success the
    /// payment is reloaded and <see cref="Voided"/> is raised.</summary>
    public async Task<bool> ConfirmVoidAsync(
        ReasonChoice reason, CancellationToken cancellationToken = default)
    {
        // A null reason throws even when the call would otherwise be ignored by the guards below.
        ArgumentNullException.ThrowIfNull(reason);
        // isBusy stops a second confirm during the first. It is cleared in finally on every path,
        // including cancellation.
        if (isBusy || !isVoidOpen) return false;
        SupplierPaymentRow? shown = row;
        if (shown is null) return false;
        isBusy = true;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            // The reason's Title is what gets recorded as the void reason. The token both cancels
            // the queued work and is passed to the void call.
            GuardedOutcome<SupplierPaymentOutcome> result = await Task.Run(
                    () => services.Void.InvokeAsync(actor,
                        new VoidSupplierPayment(shown.PaymentUid, reason.Title), cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (result.Verdict != GuardVerdict.Executed)
            {
                // A licence lock gets its own wording. Every other guard refusal is reported as
                // not permitted.
                voidRefusal = result.Verdict == GuardVerdict.LicenceLocked
                    ? services.Localiser.Text(AccessStringKeys.LockedBackOffice)
                    : services.Localiser.Text(SupplierPaymentsStringKeys.VoidRefuseNotPermitted);
                Refresh();
                return false;
            }
            // An executed guard is taken to carry a body.
            SupplierPaymentOutcome body = result.Result!;
            if (!body.Applied)
            {
                // A void refused by the domain maps its verdict to a message. For FromTradeIn, the
                // outcome's DocumentNumber fills the sale placeholder. Unknown verdicts fall back
                // to the generic failure text.
                string message = body.Verdict switch
                {
                    SupplierPaymentVerdict.AlreadyVoided =>
                        services.Localiser.Text(SupplierPaymentsStringKeys.VoidRefuseAlready),
                    SupplierPaymentVerdict.CreditInUse =>
                        services.Localiser.Text(SupplierPaymentsStringKeys.VoidRefuseCreditInUse,
                            new Dictionary<string, string> { ["number"] = body.DocumentNumber }),
                    SupplierPaymentVerdict.FromTradeIn =>
                        services.Localiser.Text(TradeInUndoStringKeys.CameFromTradeIn,
                            new Dictionary<string, string>
                            {
                                ["sale"] = body.DocumentNumber,
                            }),
                    _ => services.Localiser.Text(SupplierPaymentsStringKeys.VoidRefuseFailed),
                };
                voidRefusal = message;
                Refresh();
                return false;
            }
            isVoidOpen = false;
            voidPrompt = null;
            voidRefusal = string.Empty;
            // The number is taken before the reload, because OpenAsync replaces the row.
            string number = shown.DocumentNumber;
            try
            {
                // Reloading shows the voided state. A failed reload is swallowed, apart from
                // cancellation and out-of-memory, so the void, which has already succeeded, is
                // still reported through Voided and a true result.
                await OpenAsync(shown.PaymentUid).ConfigureAwait(true);
            }
            catch (Exception reloadError) when (reloadError is not OperationCanceledException
                and not OutOfMemoryException)
            {
                Refresh();
            }
            Voided?.Invoke(this, number);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // Any failure other than cancellation or out-of-memory becomes the generic refusal
            // inside the open dialog. Cancellation propagates.
            voidRefusal = services.Localiser.Text(SupplierPaymentsStringKeys.VoidRefuseFailed);
            Refresh();
            return false;
        }
        finally
        {
            isBusy = false;
        }
    }

    protected override void Resolve()
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        // Every label key is localised into Words up front, keyed by the label's name.
        Words = SupplierPaymentsStringKeys.Labels.ToDictionary(
            pair => pair.Key, pair => localiser.Text(pair.Value));
        EscapeKey = localiser.Text(StringKeys.SalesKeyEscape);
        TableChrome = TableChromeText.From(localiser, formatter);
        List<PaymentBillRowViewModel> billed = [];
        // Every row-dependent text is blanked first, so a closed or failed page shows nothing left
        // over from the previous payment. VoidKeep does not depend on the row and is always set.
        Facts = Array.Empty<IdentityCell>();
        Number = string.Empty;
        Status = string.Empty;
        Aside = string.Empty;
        FooterText = string.Empty;
        FooterNote = string.Empty;
        NoBillsText = string.Empty;
        ClearedSummary = string.Empty;
        VoidTitle = string.Empty;
        VoidQuestion = string.Empty;
        VoidConsequence = string.Empty;
        VoidReasons = Array.Empty<ReasonChoice>();
        VoidKeep = localiser.Text(SupplierPaymentsStringKeys.VoidKeep);
        // With no row the bill table is emptied and the rest stays blank.
        if (row is not { } shown)
        {
            billPaging.Replace(Array.Empty<PaymentBillRowViewModel>(), false);
            return;
        }
        string when = formatter.DateAndTime(shown.OccurredAtUtc);
        Number = shown.DocumentNumber;
        (Status, StatusTone) = shown switch
        {
            { IsReversal: true } => (localiser.Text(SupplierPaymentsStringKeys.DetailStatusVoid),
                StatusTone.Danger),
            { IsVoided: true } => (localiser.Text(SupplierPaymentsStringKeys.DetailStatusVoided),
                StatusTone.Danger),
            _ => (localiser.Text(SupplierPaymentsStringKeys.DetailStatusPosted),
                StatusTone.Positive),
        };
        Aside = localiser.Text(SupplierPaymentsStringKeys.DetailAside, new Dictionary<string, string>
        {
            ["name"] = shown.ByName, ["when"] = when,
        });
        FooterText = PostedFooter.Compose(localiser, PostedFooterKind.Posted, shown.ByName, when, null);
        FooterNote = FooterNoteOf(shown);
        Facts = FactsOf(shown, when);
        foreach (SupplierPaymentBillLine line in shown.Bills)
        {
            // The last argument flags a bill that still has a positive amount owed after this
            // payment.
            billed.Add(new PaymentBillRowViewModel(
                line.BillUid, line.BillNumber,
                localiser.Text(SupplierPaymentsStringKeys.DetailBillOf, new Dictionary<string, string>
                {
                    ["date"] = formatter.BusinessDate(line.BillDay),
                }),
                formatter.AmountPlain(line.BillTotal), formatter.AmountPlain(line.Applied),
                formatter.AmountPlain(line.StillOwed), line.StillOwed.ScaledUnits > 0));
        }
        NoBillsText = localiser.Text(SupplierPaymentsStringKeys.DetailClearedNone,
            new Dictionary<string, string> { ["supplier"] = shown.SupplierName });
        billPaging.Replace(billed, true);
        // Empty when no bills were cleared. Otherwise pluralised on the bill count, with a
        // separate wording when every bill was cleared in full.
        ClearedSummary = billed.Count == 0 ? string.Empty : localiser.Plural(
            shown.Bills.All(line => line.ClearedInFull)
                ? SupplierPaymentsStringKeys.DetailClearedAllFull
                : SupplierPaymentsStringKeys.DetailClearedSummary, billed.Count,
            new Dictionary<string, string> { ["count"] = formatter.Count(billed.Count) });

        VoidTitle = localiser.Text(SupplierPaymentsStringKeys.VoidTitle,
            new Dictionary<string, string> { ["number"] = shown.DocumentNumber });
        VoidQuestion = localiser.Text(SupplierPaymentsStringKeys.VoidQuestion,
            new Dictionary<string, string>
            {
                ["amount"] = formatter.Amount(shown.Amount),
                ["supplier"] = shown.SupplierName,
            });
        // The named account is used only when the money did not come from the drawer; otherwise
        // the till wording is shown.
        string account = shown.AccountName.Length > 0 && !shown.FromDrawer
            ? shown.AccountName
            : localiser.Text(SupplierPaymentsStringKeys.VoidTheTill);
        Dictionary<string, string> consequence = new()
        {
            ["amount"] = formatter.Amount(shown.Amount), ["account"] = account,
        };
        // With no bills the consequence only mentions the amount and account. With bills it is
        // pluralised on their count, for example three bills selecting the plural form with count
        // "3".
        VoidConsequence = shown.Bills.Count == 0
            ? localiser.Text(SupplierPaymentsStringKeys.VoidConsequenceNone, consequence)
            : localiser.Plural(SupplierPaymentsStringKeys.VoidConsequence, shown.Bills.Count,
                new Dictionary<string, string>
                {
                    ["count"] = formatter.Count(shown.Bills.Count),
                    ["amount"] = consequence["amount"], ["account"] = account,
                });
        // The reasons offered are a fixed set of three, each with a stable code and localised
        // title.
        VoidReasons =
        [
            new ReasonChoice("wrong_amount",
                localiser.Text(SupplierPaymentsStringKeys.VoidReasonWrongAmount), ""),
            new ReasonChoice("wrong_supplier",
                localiser.Text(SupplierPaymentsStringKeys.VoidReasonWrongSupplier), ""),
            new ReasonChoice("mistake",
                localiser.Text(SupplierPaymentsStringKeys.VoidReasonMistake), ""),
        ];
    }

    /// <summary>The account the money left, or the drawer; blank when neither
    /// is recorded.</summary>
    private string PaidFrom(SupplierPaymentRow shown)
    {
        // A recorded account name wins even when FromDrawer is set. The drawer wording applies
        // only without one, and the result is blank when neither exists.
        if (shown.AccountName.Length > 0) return shown.AccountName;
        return shown.FromDrawer
            ? services.Localiser.Text(SupplierPaymentsStringKeys.FromDrawer) : string.Empty;
    }

    private string FooterNoteOf(SupplierPaymentRow shown)
    {
        ILocaliser localiser = services.Localiser;
        // Precedence: reversal, then voided, then credit, then account versus cash, so a voided
        // credit payment shows the voided note.
        if (shown.IsReversal)
            return localiser.Text(SupplierPaymentsStringKeys.DetailNoteVoid,
                new Dictionary<string, string> { ["number"] = shown.ReversesNumber });
        if (shown.IsVoided)
            return localiser.Text(SupplierPaymentsStringKeys.DetailNoteVoided);
        if (shown.IsCredit)
            return localiser.Text(SupplierPaymentsStringKeys.CreditMethod);
        // Matches the till rule in Resolve: an account only counts when the payment was not from
        // the drawer.
        return shown.AccountName.Length > 0 && !shown.FromDrawer
            ? localiser.Text(SupplierPaymentsStringKeys.DetailNoteAccount,
                new Dictionary<string, string> { ["account"] = shown.AccountName })
            : localiser.Text(SupplierPaymentsStringKeys.DetailNoteCash);
    }

    private List<IdentityCell> FactsOf(SupplierPaymentRow shown, string when)
    {
        ILocaliser localiser = services.Localiser;
        // Amount and method always come first. A credit payment shows the credit wording in place
        // of its method name.
        List<IdentityCell> cells =
        [
            new(localiser.Text(SupplierPaymentsStringKeys.FactAmount), services.Formatter.Amount(shown.Amount), true),
            new(localiser.Text(SupplierPaymentsStringKeys.FactHow), shown.IsCredit
                ? localiser.Text(SupplierPaymentsStringKeys.CreditMethod)
                : shown.MethodName, false),
        ];
        string paidFrom = PaidFrom(shown);
        // The paid-from fact is left out rather than shown blank.
        if (paidFrom is { Length: > 0 })
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactPaidFrom), paidFrom, false));
        cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactPosted), when, false));
        cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactBy), shown.ByName, false));
        if (shown.Reference.Length > 0)
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactReference), shown.Reference, true));
        if (shown.Note.Length > 0) cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactNote), shown.Note, false));
        // An advance is listed only for a non-reversal with a positive kept amount.
        if (!shown.IsReversal && shown.Advance.ScaledUnits > 0)
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactAdvance),
                services.Formatter.Amount(shown.Advance), true));
        // A reversal names the payment it reverses, and a voided payment names the reversal that
        // voided it.
        if (shown.IsReversal)
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactVoids), shown.ReversesNumber, true));
        if (shown.IsVoided)
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactVoidedBy), shown.VoidedByNumber, true));
        // The void reason is shown whenever one is recorded, for either side of a void.
        if (shown.VoidReason.Length > 0)
            cells.Add(new(localiser.Text(SupplierPaymentsStringKeys.FactVoidReason), shown.VoidReason, false));
        return cells;
    }
}
