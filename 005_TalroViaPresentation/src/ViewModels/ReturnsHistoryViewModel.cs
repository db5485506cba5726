/*
 * Drives a back-office screen that lists returns and exchanges page by page and opens one return's
 * detail. Filter, sort, page and date changes all go through Reload into LoadAsync, which runs the
 * list query off the UI thread. A shared generation counter lets a newer read, a cancel or Dispose
 * make older awaits drop their results. The detail view holds the reprint, invoice, correction and
 * void actions; these work only while an action delegate has been attached and the current actor
 * holds the needed permission. Export reads the whole filtered list in 500-row pages, checks that
 * it stayed the same throughout, and hands it to the attached exporter; if the exporter reports
 * unrepresentable characters, the search is kept so a confirming call can repeat it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using TalroVia.Application.Interchange;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the back office has refunded and exchanged: the filtered returns list and one return's detail,
/// with reprinting, the invoice, correcting or voiding a refund, and exporting the list.
/// </summary>
public sealed class ReturnsHistoryViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>
    /// Rows per list page; LoadAsync turns PageIndex into an offset with it, so page 2 reads from
    /// row 50.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>
    /// Largest number of matches an export will take; ExportAsync checks it against both the
    /// reported total and the rows gathered so far.
    /// </summary>
    private const int ExportCap = 20000;

    public static readonly PermissionKey ExportPermission = PermissionKey.For("report.export.sales");

    private readonly ReturnListQuery list;
    private readonly ReturnDetailQuery details;
    /// <summary>
    /// Read again on every use rather than cached, so permission checks and queries follow whoever
    /// is signed in at that moment.
    /// </summary>
    private readonly Func<UserActor?> actor;
    private readonly ReturnHistoryLookups lookups;
    /// <summary>
    /// Staff names used for the processor filter and by the detail view; replaced by ReadNamesAsync
    /// and shared with each ReturnDetailViewModel built afterwards.
    /// </summary>
    private ReturnHistoryNames names = ReturnHistoryNames.None;
    /// <summary>
    /// The running or finished names read, shared by every caller of EnsureNamesAsync; set back to
    /// null on failure and in OnShown so that the names are read again next time.
    /// </summary>
    private Task? namesRead;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Func<DateOnly> today;
    private readonly Func<DateOnly?> earliest;
    private IReadOnlyList<PickerOption> customers = [];
    private IReadOnlyList<PickerOption> processors = [];
    private IReadOnlyList<PickerOption> reasons = [];
    private IReadOnlyList<PickerOption> outcomes = [];
    private IReadOnlyList<PickerOption> receipts = [];
    private IReadOnlyList<PickerOption> statuses = [];
    private string number = string.Empty;
    private string customerQuery = string.Empty;
    private int page;
    private string sortColumn = nameof(ReturnRowViewModel.Date);
    private ListSortDirection sortDirection = ListSortDirection.Descending;
    /// <summary>
    /// Source for the current list or detail read; it is replaced on each new read and cancelled by
    /// CancelRead and Dispose.
    /// </summary>
    private CancellationTokenSource? reading;
    /// <summary>
    /// Source for the pending debounce delay after the number filter changes; it is cancelled each
    /// time the user types again.
    /// </summary>
    private CancellationTokenSource? typing;
    /// <summary>
    /// Stamp for the newest read. Each load, open, cancel and Dispose increments it, and an await
    /// that finds a different value afterwards leaves all shared state untouched.
    /// </summary>
    private int generation;
    /// <summary>
    /// While set, Reload and LoadAsync return at once, so ClearAll can reset every filter without
    /// starting a query for each one.
    /// </summary>
    private bool suppress;
    private bool disposed;
    /// <summary>
    /// Lets only one reprint, invoice or export run at a time; CanAct exposes its inverse to the
    /// view.
    /// </summary>
    private bool actionBusy;
    /// <summary>
    /// The last detail read, kept so Resolve and ReadNamesAsync can rebuild Detail with new texts
    /// or names without querying again.
    /// </summary>
    private ReturnHistoryDetail? opened;
    /// <summary>
    /// Search and filter text frozen when an export stopped for unrepresentable characters, so the
    /// confirming export repeats exactly that search.
    /// </summary>
    private ReturnHistorySearch? pendingExportSearch;
    private string? pendingExportFilters;
    private TableExportFormat pendingFormat;
    /// <summary>
    /// Count of characters the last export could not represent; above zero it puts the screen into
    /// export confirmation.
    /// </summary>
    private int unrepresentable;
    private Func<UserActor, Guid, CancellationToken, Task<SaleReprintOutcome>>? reprint;
    private Func<UserActor, Guid, string, CancellationToken, Task<ReturnCorrectionStart>>? correct;
    private bool isCorrecting;
    private string correctionReason = string.Empty;
    private Func<UserActor, Guid, string, CancellationToken, Task<ReturnVoidResult>>? returnVoid;
    private bool isVoiding;
    private string voidReason = string.Empty;
    private Func<UserActor, Guid, CancellationToken, Task<SaleInvoiceOutcome>>? invoice;
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>>? export;

    public ReturnsHistoryViewModel(ReturnListQuery list, ReturnDetailQuery details,
        ILocaliser localiser, IValueFormatter formatter, Func<UserActor?> actor, Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek, Func<DateOnly?>? earliestSaleDate, ReturnHistoryLookups lookups)
    {
        this.list = list;
        this.details = details;
        this.actor = actor;
        this.lookups = lookups;
        this.localiser = localiser;
        this.formatter = formatter;
        this.today = today;
        // With no source for the earliest sale date, the earliest date is always null.
        this.earliest = earliestSaleDate ?? (() => null);
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PagePrint);
        // The earliest date is read once here for the picker's bounds. Search calls the function
        // again on every read.
        Duration = new DurationPickerViewModel(localiser, formatter, today, firstDayOfWeek, this.earliest(),
            [ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.ThisWeek, ReportPreset.LastWeek,
                ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.Today, null, null, null);
        // Applying a new period reloads from page 0 through OnDurationApplied; Dispose removes
        // this handler.
        Duration.Applied += OnDurationApplied;
        // Fills Words, TableChrome and the outcome, receipt and status options before any property
        // can read them.
        Resolve();
        CustomerOptions = [];
        ProcessorOptions = [];
        ReasonOptions = [];
        Rows = new BatchCollection<ReturnRowViewModel>();
    }

    public IReadOnlyDictionary<string, string> Words { get; private set; } = null!;

    public TableChromeText TableChrome { get; private set; } = null!;

    public PageKeys PageKeys { get; }

    public DurationPickerViewModel Duration { get; }

    public ObservableCollection<PickerOption> CustomerOptions { get; }

    public ObservableCollection<PickerOption> ProcessorOptions { get; }

    public ObservableCollection<PickerOption> ReasonOptions { get; }

    public BatchCollection<ReturnRowViewModel> Rows { get; }

    public IReadOnlyList<PickerOption> OutcomeOptions { get; private set; } = [];

    public IReadOnlyList<PickerOption> Customers
    {
        get => customers;
        set => SetChoice(ref customers, value, nameof(Customers));
    }

    public IReadOnlyList<PickerOption> Processors
    {
        get => processors;
        set => SetChoice(ref processors, value, nameof(Processors));
    }

    public IReadOnlyList<PickerOption> Reasons
    {
        get => reasons;
        set => SetChoice(ref reasons, value, nameof(Reasons));
    }

    public IReadOnlyList<PickerOption> ReceiptOptions { get; private set; } = [];

    public IReadOnlyList<PickerOption> Receipts
    {
        get => receipts;
        set => SetChoice(ref receipts, value, nameof(Receipts));
    }

    public IReadOnlyList<PickerOption> Outcomes
    {
        get => outcomes;
        set => SetChoice(ref outcomes, value, nameof(Outcomes));
    }

    public IReadOnlyList<PickerOption> StatusOptions { get; private set; } = [];

    public IReadOnlyList<PickerOption> Statuses
    {
        get => statuses;
        set => SetChoice(ref statuses, value, nameof(Statuses));
    }

    public string Number
    {
        get => number;
        set
        {
            if (number == value) return;
            number = value ?? string.Empty;
            Notify(nameof(Number));
            // Each keystroke cancels the running read at once, and the list reloads only after 350
            // ms with no further typing.
            Debounce();
        }
    }

    public string CustomerQuery
    {
        get => customerQuery;
        set
        {
            if (customerQuery == value) return;
            customerQuery = value ?? string.Empty;
            Notify(nameof(CustomerQuery));
            // Starts a customer lookup for every change and does not wait for it;
            // FillCustomersAsync discards results for a term that is no longer the current query.
            _ = FillCustomersAsync(customerQuery);
        }
    }

    public int PageIndex
    {
        get => page;
        set
        {
            if (page == value) return;
            // Negative values are raised to 0 here; a page past the end is pulled back by
            // LoadAsync once the total is known.
            page = Math.Max(0, value);
            Notify(nameof(PageIndex));
            // Keeps the requested page rather than resetting to the first one as filter changes
            // do.
            Reload(resetPage: false);
        }
    }

    public string SortColumn
    {
        get => sortColumn;
        set
        {
            // Setting this only notifies the view; SortBy is what stores the new sort and reloads.
            sortColumn = value;
            Notify(nameof(SortColumn));
        }
    }

    public ListSortDirection SortDirection
    {
        get => sortDirection;
        set
        {
            sortDirection = value;
            Notify(nameof(SortDirection));
        }
    }

    public int TotalRows { get; private set; }

    /// <summary>
    /// Rounds up and never goes below 1: 0 rows give 1 page, 25 give 1, 51 give (51 + 24) / 25 = 3.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    public string Caption => localiser.Plural(ReturnHistoryStringKeys.Caption, TotalRows,
        new Dictionary<string, string> { ["count"] = formatter.Count(TotalRows) });

    public string EmptyText { get; private set; } = string.Empty;

    public string Refusal { get; private set; } = string.Empty;

    public bool IsRefused => Refusal.Length > 0;

    public string Notice { get; private set; } = string.Empty;

    public string ScopeNotice { get; private set; } = string.Empty;

    public string WindowNotice => IsLimited ? Words["window"] : string.Empty;

    /// <summary>
    /// Whether the list reads the whole kept window — the picker set to any date — so it runs from the earliest
    /// sale still kept up to today.
    /// </summary>
    public bool IsLimited => Duration.IsAnyDate;

    public bool IsBusy { get; private set; }

    public bool ShowLoading { get; private set; }

    public bool CanCancelRead { get; private set; }

    /// <summary>
    /// Users without the view-all permission get their own returns only, so the processor column
    /// and filter are hidden from them.
    /// </summary>
    public bool ShowProcessor => actor()?.Permissions.Has(SaleHistoryQuery.ViewAll) == true;

    public ReturnDetailViewModel? Detail { get; private set; }

    public bool IsDetailOpen => Detail is not null;

    public bool IsListOpen => !IsDetailOpen;

    public bool CanAct => !actionBusy;

    public bool CanReprint => reprint is not null && actor()?.Permissions.Has(Permissions.SalesReprint) == true;

    public event EventHandler<SaleInvoiceOutcome>? InvoiceReady;

    public bool CanOpenInvoice => invoice is not null && actor()?.Permissions.Has(Permissions.SalesReprint) == true;

    public bool IsExportAvailable => export is not null && actor()?.Permissions.Has(ExportPermission) == true;

    public string ReceiptMessage { get; private set; } = string.Empty;

    public string ExportMessage { get; private set; } = string.Empty;

    public bool IsExportConfirming => unrepresentable > 0;

    public TableExportFormat PendingExportFormat => pendingFormat;

    public string ExportFormatName(TableExportFormat format) => format switch
    {
        TableExportFormat.Pdf => TableChrome.ExportPdf,
        TableExportFormat.Xlsx => TableChrome.ExportExcel,
        _ => TableChrome.ExportCsv,
    };

    public string ExportFileStem => Words["export_title"];

    public void AttachReprint(Func<UserActor, Guid, CancellationToken, Task<SaleReprintOutcome>> action)
    {
        reprint = action;
        Refresh();
    }

    public void AttachCorrect(Func<UserActor, Guid, string, CancellationToken, Task<ReturnCorrectionStart>> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        correct = action;
        Refresh();
    }

    /// <summary>
    /// Correction needs an attached action, a standing refund that has an invoice, and the
    /// correct-document permission. Exchanges, voided or replaced returns and returns without an
    /// invoice are excluded.
    /// </summary>
    public bool CanCorrect => correct is not null && Detail?.Source.Header is { } header
        && !header.IsVoided && !header.IsReplaced && !header.WithoutInvoice
        && header.Outcome == ReturnOutcomeKind.Refund
        && actor()?.Permissions.Has(Permissions.SalesCorrectDocument) == true;

    public bool IsCorrecting => isCorrecting;

    public string CorrectionReason
    {
        get => correctionReason;
        set
        {
            correctionReason = value ?? string.Empty;
            Notify(nameof(CorrectionReason));
        }
    }

    public string CorrectLabel => localiser.Text(ReturnCorrectionStringKeys.Label);

    public string CorrectNote => localiser.Text(ReturnCorrectionStringKeys.Note);

    public string CorrectReasonLabel => localiser.Text(ReturnCorrectionStringKeys.ReasonLabel);

    public string CorrectConfirmLabel => localiser.Text(ReturnCorrectionStringKeys.Confirm);

    public string CorrectCancelLabel => localiser.Text(ReturnCorrectionStringKeys.Cancel);

    /// <summary>
    /// A replaced return names its replacement. Otherwise, a return that replaces another names
    /// that earlier one. All other returns show no notice.
    /// </summary>
    public string CorrectionNotice => Detail?.Source.Header is { } header
        ? header.IsReplaced
            ? localiser.Text(ReturnCorrectionStringKeys.ReplacedBy,
                new Dictionary<string, string> { ["number"] = header.ReplacedByReturnNumber })
            : header.ReplacesReturnUid != Guid.Empty
                ? localiser.Text(ReturnCorrectionStringKeys.Replaces,
                    new Dictionary<string, string> { ["number"] = header.ReplacesReturnNumber })
                : string.Empty
        : string.Empty;

    public void BeginCorrecting()
    {
        // Does nothing when correction is not allowed, so the form cannot open for a return that
        // fails CanCorrect.
        if (!CanCorrect)
        {
            return;
        }
        isCorrecting = true;
        correctionReason = string.Empty;
        ReceiptMessage = string.Empty;
        NotifyState();
    }

    public void CancelCorrecting()
    {
        isCorrecting = false;
        correctionReason = string.Empty;
        NotifyState();
    }

    public async Task ConfirmCorrectionAsync(CancellationToken cancellationToken = default)
    {
        ReturnDetailViewModel? selected = Detail;
        UserActor? who = actor();
        if (selected is null || correct is null || who is null)
        {
            return;
        }
        // A blank or whitespace-only reason is rejected here without calling the action; the
        // trimmed reason is what gets sent.
        if (correctionReason.Trim().Length == 0)
        {
            ReceiptMessage = localiser.Text(ReturnCorrectionStringKeys.ReasonRequired);
            NotifyState();
            return;
        }
        ReturnCorrectionStart outcome = await correct(who, selected.Source.Header.Uid, correctionReason.Trim(), cancellationToken);
        // If the screen was disposed or another return (or none) is shown by now, the result no
        // longer belongs to the visible detail and is dropped.
        if (disposed || !ReferenceEquals(Detail, selected))
        {
            return;
        }
        // Opened closes the form with no message. Every other kind, and every declined verdict,
        // maps to its own text, and unknown values fall back to the generic failure text.
        if (outcome.Kind == ReturnCorrectionStartKind.Opened)
        {
            isCorrecting = false;
            correctionReason = string.Empty;
            ReceiptMessage = string.Empty;
        }
        else
        {
            ResourceKey key = outcome.Kind switch
            {
                ReturnCorrectionStartKind.Denied => ReturnCorrectionStringKeys.Denied,
                ReturnCorrectionStartKind.CartNotEmpty => ReturnCorrectionStringKeys.CartNotEmpty,
                ReturnCorrectionStartKind.Declined => outcome.Verdict switch
                {
                    ReturnCorrectionVerdict.ReasonRequired => ReturnCorrectionStringKeys.ReasonRequired,
                    ReturnCorrectionVerdict.UnknownReturn => ReturnCorrectionStringKeys.UnknownReturn,
                    ReturnCorrectionVerdict.AlreadyReplaced => ReturnCorrectionStringKeys.AlreadyReplaced,
                    ReturnCorrectionVerdict.AlreadyVoided => ReturnCorrectionStringKeys.AlreadyVoided,
                    ReturnCorrectionVerdict.IsExchange => ReturnCorrectionStringKeys.IsExchange,
                    ReturnCorrectionVerdict.WithoutInvoice => ReturnCorrectionStringKeys.WithoutInvoice,
                    ReturnCorrectionVerdict.IssuedStoreCredit => ReturnCorrectionStringKeys.IssuedStoreCredit,
                    ReturnCorrectionVerdict.SessionClosed => ReturnCorrectionStringKeys.SessionClosed,
                    ReturnCorrectionVerdict.ReturnNotPermitted => ReturnCorrectionStringKeys.ReturnNotPermitted,
                    _ => ReturnCorrectionStringKeys.Failed,
                },
                _ => ReturnCorrectionStringKeys.Failed,
            };
            ReceiptMessage = localiser.Text(key);
        }
        NotifyState();
    }

    public void AttachVoid(Func<UserActor, Guid, string, CancellationToken, Task<ReturnVoidResult>> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        returnVoid = action;
        Refresh();
    }

    /// <summary>
    /// Unlike correction, voiding is also offered for returns without an invoice; it still requires
    /// a standing refund and the void-sale permission.
    /// </summary>
    public bool CanVoid => returnVoid is not null && Detail?.Source.Header is { } header
        && !header.IsVoided && !header.IsReplaced && header.Outcome == ReturnOutcomeKind.Refund
        && actor()?.Permissions.Has(Permissions.SalesVoidSale) == true;

    public bool IsVoiding => isVoiding;

    public string VoidReason
    {
        get => voidReason;
        set
        {
            voidReason = value ?? string.Empty;
            Notify(nameof(VoidReason));
        }
    }

    public string VoidLabel => localiser.Text(ReturnVoidStringKeys.Label);

    public string VoidNote => localiser.Text(ReturnVoidStringKeys.Note);

    public string VoidReasonLabel => localiser.Text(ReturnVoidStringKeys.ReasonLabel);

    public string VoidConfirmLabel => localiser.Text(ReturnVoidStringKeys.Confirm);

    public string VoidCancelLabel => localiser.Text(ReturnVoidStringKeys.Cancel);

    /// <summary>
    /// Rebuilt on each read from the shown detail; empty when no detail is open.
    /// </summary>
    public IReadOnlyList<string> VoidConsequences => Detail is { } shown ? ConsequencesOf(shown.Source) : [];

    public bool HasVoidConsequences => VoidConsequences.Count > 0;

    /// <summary>
    /// Shown only for voided returns. The staff member is looked up in the loaded names and appears
    /// as unknown when not found.
    /// </summary>
    public string VoidNotice => Detail?.Source.Header is { IsVoided: true } header
        ? localiser.Text(ReturnVoidStringKeys.Notice, Pairs(("when", formatter.DateAndTime(header.VoidedAtUtc)),
            ("who", StaffName(header.VoidedByUid)), ("reason", header.VoidReason)))
        : string.Empty;

    public void BeginVoiding()
    {
        if (!CanVoid)
        {
            return;
        }
        isVoiding = true;
        voidReason = string.Empty;
        ReceiptMessage = string.Empty;
        NotifyState();
    }

    public void CancelVoiding()
    {
        isVoiding = false;
        voidReason = string.Empty;
        NotifyState();
    }

    public async Task ConfirmVoidAsync(CancellationToken cancellationToken = default)
    {
        ReturnDetailViewModel? selected = Detail;
        UserActor? who = actor();
        if (selected is null || returnVoid is null || who is null)
        {
            return;
        }
        if (voidReason.Trim().Length == 0)
        {
            ReceiptMessage = localiser.Text(ReturnVoidStringKeys.ReasonRequired);
            NotifyState();
            return;
        }
        ReturnVoidResult outcome = await returnVoid(who, selected.Source.Header.Uid, voidReason.Trim(), cancellationToken);
        if (disposed || !ReferenceEquals(Detail, selected))
        {
            return;
        }
        if (outcome.Kind == ReturnVoidKind.Voided)
        {
            isVoiding = false;
            voidReason = string.Empty;
            // The confirmation text is built from the number shown before the reopen replaces
            // Detail.
            string done = localiser.Text(ReturnVoidStringKeys.Done,
                Pairs(("number", DocumentNumberText.Isolate(selected.Number))));
            // Reopening reads the return again so the detail shows its voided state, and Reload
            // refreshes the list row's status on the same page.
            await OpenAsync(selected.Source.Header.Uid, cancellationToken);
            Reload(resetPage: false);
            // Set after OpenAsync, because OpenAsync clears ReceiptMessage when it succeeds.
            ReceiptMessage = done;
        }
        else
        {
            ReceiptMessage = VoidRefusalText(outcome);
        }
        NotifyState();
    }

    private string VoidRefusalText(ReturnVoidResult outcome)
    {
        if (outcome.Kind == ReturnVoidKind.Denied)
        {
            return localiser.Text(ReturnVoidStringKeys.Denied);
        }
        if (outcome.Kind != ReturnVoidKind.Declined)
        {
            return localiser.Text(ReturnVoidStringKeys.Failed);
        }
        // outcome.Detail carries a different item for each verdict: a return number, a voucher, a
        // device or a product, as the cases below use it.
        string number = DocumentNumberText.Isolate(outcome.Detail);
        return outcome.Verdict switch
        {
            ReturnVoidVerdict.ReasonRequired => localiser.Text(ReturnVoidStringKeys.ReasonRequired),
            ReturnVoidVerdict.UnknownReturn => localiser.Text(ReturnVoidStringKeys.UnknownReturn),
            ReturnVoidVerdict.AlreadyVoided => localiser.Text(ReturnVoidStringKeys.AlreadyVoided, Pairs(("number", number))),
            ReturnVoidVerdict.AlreadyReplaced => localiser.Text(ReturnVoidStringKeys.AlreadyReplaced, Pairs(("number", number))),
            ReturnVoidVerdict.IsExchange => localiser.Text(ReturnVoidStringKeys.IsExchange),
            ReturnVoidVerdict.StoreCreditSpent => localiser.Text(ReturnVoidStringKeys.StoreCreditSpent, Pairs(("voucher", number))),
            ReturnVoidVerdict.StoreCreditNeedsProfessional => localiser.Text(ReturnVoidStringKeys.StoreCreditNeedsProfessional),
            ReturnVoidVerdict.DeviceMovedOn => localiser.Text(ReturnVoidStringKeys.DeviceMovedOn,
                Pairs(("device", outcome.Detail))),
            ReturnVoidVerdict.LotShort => localiser.Text(ReturnVoidStringKeys.LotShort,
                Pairs(("product", outcome.Detail))),
            ReturnVoidVerdict.StockShort => localiser.Text(ReturnVoidStringKeys.StockShort,
                Pairs(("product", outcome.Detail), ("available", outcome.Available is { } available ? formatter.Quantity(available) : string.Empty))),
            ReturnVoidVerdict.NoOpenSession => localiser.Text(ReturnVoidStringKeys.NoOpenSession),
            _ => localiser.Text(ReturnVoidStringKeys.Failed),
        };
    }

    private List<string> ConsequencesOf(ReturnHistoryDetail shown)
    {
        ReturnHistoryRow header = shown.Header;
        List<string> lines = [];
        // Settlement rows recorded as exchange credit are left out, so only money actually paid
        // back counts as a consequence.
        ReturnSettlement[] cashback = [.. header.Settlement.Where(row => !ExchangeCredit.Is(row.MethodUid))];
        Money[] cash = [.. cashback.Where(row => row.MethodClass == Domain.Payments.PaymentBehaviourClass.Cash)
            .Select(row => row.Amount)];
        // All cash rows are merged into one line. For example, cash rows of 10 and 5 give one line
        // for 15. The length check keeps Aggregate away from an empty array.
        if (cash.Length > 0)
        {
            lines.Add(localiser.Text(ReturnVoidStringKeys.ConsequenceCash,
                new Dictionary<string, string> { ["amount"] = formatter.Amount(cash.Aggregate((a, b) => a + b)) }));
        }
        // Each non-cash, non-voucher method gets its own line with its own amount.
        foreach (ReturnSettlement other in cashback.Where(row => row.MethodClass == Domain.Payments.PaymentBehaviourClass.Other))
        {
            lines.Add(localiser.Text(ReturnVoidStringKeys.ConsequenceOther,
                new Dictionary<string, string> { ["amount"] = formatter.Amount(other.Amount), ["method"] = other.MethodName }));
        }
        // Counts restocked return lines, not units; a line that was not put back into stock adds
        // nothing.
        int returned = shown.Lines.Count(line => line.Line.Restocked);
        if (returned > 0)
        {
            lines.Add(localiser.Plural(ReturnVoidStringKeys.ConsequenceGoods, returned,
                new Dictionary<string, string> { ["count"] = formatter.Count(returned) }));
        }
        if (!header.AccountReduction.IsZero)
        {
            lines.Add(localiser.Text(ReturnVoidStringKeys.ConsequenceAccount,
                new Dictionary<string, string> { ["amount"] = formatter.Amount(header.AccountReduction), ["name"] = header.CustomerName }));
        }
        // Gift-voucher and store-credit settlements add a single generic line, however many rows
        // there are.
        if (cashback.Any(row => row.MethodClass is Domain.Payments.PaymentBehaviourClass.GiftVoucher or Domain.Payments.PaymentBehaviourClass.StoreCredit))
        {
            lines.Add(localiser.Text(ReturnVoidStringKeys.ConsequenceVoucher));
        }
        return lines;
    }

    private string StaffName(Guid uid) =>
        names.Staff.FirstOrDefault(option => Equals(option.Key, uid))?.Title ?? Words["unknown"];

    public void AttachInvoice(Func<UserActor, Guid, CancellationToken, Task<SaleInvoiceOutcome>> action)
    {
        invoice = action;
        Refresh();
    }

    public void AttachExport(Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> action)
    {
        export = action;
        Refresh();
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Both guards return before touching state, so a load requested during ClearAll or after
        // Dispose never starts.
        if (disposed || suppress) return;
        reading?.Cancel();
        reading?.Dispose();
        // Linked to the caller's token, so either the caller or a later read can cancel it.
        reading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = reading.Token;
        int mine = ++generation;
        UserActor? who = actor();
        // Built before any await, so the read uses the filters and page as they were when it
        // started.
        ReturnHistorySearch search = Search(PageSize, page * PageSize);
        IsBusy = true;
        ShowLoading = false;
        CanCancelRead = false;
        NotifyState();
        // Runs the delayed indicator for this read only; it checks the stamp before showing
        // anything.
        _ = IndicateAsync(mine, token);
        try
        {
            if (who is null)
            {
                Refuse(GuardVerdict.PermissionDenied);
                return;
            }
            // Names are awaited before the list so that the detail and processor options have
            // them. If the names read fails, the exception reaches the general catch below.
            await EnsureNamesAsync().ConfigureAwait(true);
            if (disposed || mine != generation) return;
            // Runs the query on the thread pool; ConfigureAwait(true) brings the continuation back
            // to the UI context that owns the collections.
            GuardedOutcome<ReturnListResult> outcome = await Task.Run(
                () => list.InvokeAsync(who, search, token), token).ConfigureAwait(true);
            if (disposed || mine != generation) return;
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not ReturnListResult result)
            {
                Refuse(outcome.Verdict);
                return;
            }
            Refusal = string.Empty;
            Notice = string.Empty;
            ScopeNotice = result.NarrowedToOwn ? Words["narrowed"] : string.Empty;
            TotalRows = result.Page.TotalMatches;
            // A total that shrank can leave the page past the end. For example, with 60 rows and
            // page 4 there are 3 pages, so page becomes 2 and the read runs again. The inner call
            // takes a new stamp, so this call's finally leaves busy state to it.
            if (page >= PageCount)
            {
                page = PageCount - 1;
                await LoadAsync(cancellationToken).ConfigureAwait(true);
                return;
            }
            // Replaces the visible rows in one step with view models built by RowOf.
            KeptPageRefresh.Replace(Rows, result.Page.Rows.Select(RowOf).ToArray());
            // Reason options come from the list result, not from the lookups, so they offer only
            // reasons that the query reports.
            KeptPageRefresh.Replace(ReasonOptions, (result.Reasons ?? []).Select(name =>
                new PickerOption(name, name, string.Empty)).ToArray());
            string filters = Filters(search);
            // With no rows, the text names the active filters when there are any, and otherwise
            // shows the plain empty message.
            EmptyText = Rows.Count > 0 ? string.Empty
                : filters.Length > 0 ? Text("empty_filtered", ("filters", filters)) : Words["empty"];
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure is shown only for the newest read; an older read that fails has been
            // superseded and stays silent.
            if (mine == generation && !disposed)
            {
                Rows.Clear();
                TotalRows = 0;
                EmptyText = string.Empty;
                Notice = Words["failed"];
            }
        }
        finally
        {
            // Only the newest read clears the busy flags, so an older read finishing late cannot
            // hide a newer one's indicator.
            if (mine == generation && !disposed)
            {
                IsBusy = false;
                ShowLoading = false;
                CanCancelRead = false;
                NotifyState();
            }
        }
    }

    public void OnShown(bool firstTime)
    {
        // The first showing is skipped. After that, each showing drops the cached names so staff
        // and customers are read again with the list.
        if (firstTime || disposed) return;
        namesRead = null;
        _ = KeptPageRefresh.RunAsync(() => LoadAsync());
    }

    public void OnHidden()
    {
    }

    /// <summary>
    /// The first caller starts the read and later callers await the same task.
    /// </summary>
    private Task EnsureNamesAsync() => namesRead ??= ReadNamesAsync();

    private async Task ReadNamesAsync()
    {
        try
        {
            (ReturnHistoryNames read, IReadOnlyList<PickerOption> customerChoices) = await Task.Run(
                () => (lookups.Names(), lookups.Customers(string.Empty))).ConfigureAwait(true);
            // The screen may have been disposed while the lookups ran, and then nothing is stored.
            if (disposed) return;
            names = read;
            KeptPageRefresh.Replace(ProcessorOptions, read.Staff.ToArray());
            // A typed customer query owns the options list, so the unfiltered customer list is
            // applied only while the query is empty.
            if (customerQuery.Length == 0)
            {
                KeptPageRefresh.Replace(CustomerOptions, customerChoices);
            }
            // An open detail is rebuilt so that it picks up the new staff names.
            if (opened is not null)
            {
                Detail = new ReturnDetailViewModel(opened, formatter, Words, names);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            namesRead = null;
            throw;
        }
    }

    private async Task FillCustomersAsync(string term)
    {
        IReadOnlyList<PickerOption> matches;
        try
        {
            matches = await Task.Run(() => lookups.Customers(term)).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed lookup leaves the current options as they were.
            return;
        }
        // Ordinal comparison with the live query drops results for a term the user has already
        // typed past.
        if (disposed || !string.Equals(term, customerQuery, StringComparison.Ordinal)) return;
        CustomerOptions.Clear();
        foreach (PickerOption option in matches) CustomerOptions.Add(option);
    }

    public async Task OpenAsync(Guid uid, CancellationToken token = default)
    {
        // Opening waits for no read: while the list or another detail is loading, the request
        // returns without doing anything.
        if (IsBusy || disposed || actor() is not { } who) return;
        int mine = ++generation;
        reading?.Cancel();
        reading?.Dispose();
        reading = CancellationTokenSource.CreateLinkedTokenSource(token);
        CancellationToken readToken = reading.Token;
        IsBusy = true;
        NotifyState();
        _ = IndicateAsync(mine, readToken);
        try
        {
            await EnsureNamesAsync().ConfigureAwait(true);
            GuardedOutcome<ReturnHistoryDetail> outcome = await Task.Run(
                () => details.InvokeAsync(who, uid, readToken), readToken).ConfigureAwait(true);
            if (mine != generation || disposed) return;
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not ReturnHistoryDetail read)
            {
                // A failed open leaves any current detail in place and shows a notice: the
                // licence-locked text or not-found.
                Notice = outcome.Verdict == GuardVerdict.LicenceLocked
                    ? localiser.Text(TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice)
                    : Words["not_found"];
                return;
            }
            opened = read;
            Detail = new ReturnDetailViewModel(read, formatter, Words, names);
            ReceiptMessage = string.Empty;
            Notice = string.Empty;
            // A freshly opened return starts with the correction and void forms closed and their
            // reasons empty.
            isCorrecting = false;
            correctionReason = string.Empty;
            isVoiding = false;
            voidReason = string.Empty;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && mine == generation)
            {
                Notice = Words["failed"];
            }
        }
        finally
        {
            if (!disposed && mine == generation)
            {
                IsBusy = false;
                ShowLoading = false;
                CanCancelRead = false;
                NotifyState();
            }
        }
    }

    public void CloseDetail()
    {
        // Cancelling first bumps the stamp, so a detail read still in flight cannot reopen the
        // panel after it closes.
        CancelRead();
        Detail = null;
        opened = null;
        ReceiptMessage = string.Empty;
        isCorrecting = false;
        correctionReason = string.Empty;
        isVoiding = false;
        voidReason = string.Empty;
        NotifyState();
    }

    public void CancelRead()
    {
        // The bumped stamp makes every pending await stop without changing state. The source is
        // only cancelled here; the next read disposes it.
        ++generation;
        reading?.Cancel();
        IsBusy = false;
        ShowLoading = false;
        CanCancelRead = false;
        NotifyState();
    }

    public void SortBy(string path, ListSortDirection direction)
    {
        sortColumn = path;
        sortDirection = direction;
        // Sorting is applied on the server through Search, so it reloads from page 0.
        Reload();
    }

    public void ClearAll()
    {
        suppress = true;
        // Fields are cleared directly rather than through the properties, so no per-filter reload
        // or debounce starts.
        customers = processors = reasons = outcomes = receipts = statuses = [];
        number = customerQuery = string.Empty;
        // Stops a pending debounced reload that would otherwise run after the reset.
        typing?.Cancel();
        Duration.Reset();
        suppress = false;
        NotifyState();
        // One reload for the whole reset, run after suppress is lifted.
        Reload();
    }

    public async Task ReprintAsync()
    {
        ReturnDetailViewModel? selected = Detail;
        // Only one action at a time, and only for an open detail with a signed-in actor and an
        // attached action.
        if (actionBusy || selected is null || actor() is not { } who || reprint is null) return;
        actionBusy = true;
        Notify(nameof(CanAct));
        try
        {
            // CancellationToken.None keeps the print request outside CancelRead and detail reads.
            SaleReprintOutcome outcome = await reprint(who, selected.Source.Header.Uid, CancellationToken.None).ConfigureAwait(true);
            // If the detail changed or closed during the await, the message is not shown on
            // another return.
            if (disposed || !ReferenceEquals(Detail, selected)) return;
            ReceiptMessage = outcome.Kind switch
            {
                SaleReprintKind.Sent => localiser.Text(SalesHistoryStringKeys.ReprintSent,
                    new Dictionary<string, string>
                    {
                        ["copy"] = formatter.Count(outcome.CopyNumber),
                        ["receipt"] = selected.Number,
                        ["printer"] = outcome.PrinterName,
                    }),
                SaleReprintKind.NoPrinter => localiser.Text(SalesHistoryStringKeys.ReprintNoPrinter),
                SaleReprintKind.Refused => localiser.Text(SalesHistoryStringKeys.ReprintRefused),
                SaleReprintKind.NeedsApproval => localiser.Text(SalesHistoryStringKeys.ReprintNeedsApproval),
                _ => localiser.Text(SalesHistoryStringKeys.ReprintFailed),
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && ReferenceEquals(Detail, selected))
            {
                ReceiptMessage = localiser.Text(SalesHistoryStringKeys.ReprintFailed);
            }
        }
        finally
        {
            // Cleared in finally so that a failure or early return does not leave actions blocked.
            actionBusy = false;
            if (!disposed) NotifyState();
        }
    }

    public async Task OpenInvoiceAsync()
    {
        ReturnDetailViewModel? selected = Detail;
        if (actionBusy || selected is null || actor() is not { } who || invoice is null) return;
        actionBusy = true;
        Notify(nameof(CanAct));
        try
        {
            SaleInvoiceOutcome outcome = await invoice(who, selected.Source.Header.Uid, CancellationToken.None).ConfigureAwait(true);
            if (disposed || !ReferenceEquals(Detail, selected)) return;
            if (outcome.Kind == SaleInvoiceKind.Produced)
            {
                ReceiptMessage = string.Empty;
                // A produced invoice is handed to subscribers; the screen itself shows no message
                // for it.
                InvoiceReady?.Invoke(this, outcome);
                return;
            }
            ResourceKey key = outcome.Kind switch
            {
                SaleInvoiceKind.NeedsApproval => SalesHistoryStringKeys.ReprintNeedsApproval,
                SaleInvoiceKind.Refused => SalesHistoryStringKeys.ReprintRefused,
                _ => SalesHistoryStringKeys.ReprintFailed,
            };
            ReceiptMessage = localiser.Text(key);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && ReferenceEquals(Detail, selected))
            {
                ReceiptMessage = localiser.Text(SalesHistoryStringKeys.ReprintFailed);
            }
        }
        finally
        {
            actionBusy = false;
            if (!disposed) NotifyState();
        }
    }

    public void ReportFileFailure()
    {
        ReceiptMessage = localiser.Text(SalesHistoryStringKeys.ReprintFailed);
        NotifyState();
    }

    public void ReportLinkedUnavailable()
    {
        ReceiptMessage = Words["original_unavailable"];
        NotifyState();
    }

    public async Task ExportAsync(TableExportFormat format,
        Func<byte[], CancellationToken, Task<bool>> save, bool acceptUnrepresentable = false)
    {
        if (actionBusy || export is null || actor() is not { } who || disposed) return;
        actionBusy = true;
        Notify(nameof(CanAct));
        // A confirming call reuses the frozen search when one is still kept; Reload clears it, and
        // then the current filters are used.
        ReturnHistorySearch search = acceptUnrepresentable ? pendingExportSearch ?? Search(500, 0) : Search(500, 0);
        string frozenFilters = acceptUnrepresentable ? pendingExportFilters ?? ExportFilters(search) : ExportFilters(search);
        try
        {
            List<ReturnHistoryRow> found = [];
            HashSet<Guid> seen = [];
            int? expectedCount = null;
            // Reads 500 rows at a time until a short page arrives. For example, 1,234 matches take
            // offsets 0, 500 and 1000, and the 234-row page ends the loop. With exactly 1,000
            // matches, a third request at offset 1000 returns 0 rows and ends it.
            for (int offset = 0; ; offset += 500)
            {
                GuardedOutcome<ReturnListResult> listed = await Task.Run(
                    () => list.InvokeAsync(who, search with { Limit = 500, Offset = offset }, CancellationToken.None)).ConfigureAwait(true);
                if (listed.Verdict != GuardVerdict.Executed || listed.Result is not ReturnListResult result)
                {
                    ExportMessage = localiser.Text(listed.Verdict == GuardVerdict.LicenceLocked
                        ? TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice
                        : SalesHistoryStringKeys.ExportRefused);
                    return;
                }
                // Stops as soon as the reported total or the rows gathered so far would exceed the
                // cap, before anything more is read.
                if (result.Page.TotalMatches > ExportCap ||
                    found.Count + result.Page.Rows.Count > ExportCap)
                {
                    ExportMessage = Words["export_limit"];
                    return;
                }
                // The first page's total is the reference for every later page.
                expectedCount ??= result.Page.TotalMatches;
                // A changed total or a repeated uid means the data moved between pages, so the
                // export stops rather than writing a mixed list.
                if (result.Page.TotalMatches != expectedCount || result.Page.Rows.Any(row => !seen.Add(row.Uid)))
                {
                    ExportMessage = Words["export_changed"];
                    return;
                }
                found.AddRange(result.Page.Rows);
                if (result.Page.Rows.Count < 500) break;
            }
            // A final count that differs from the first total is also treated as a change.
            if (found.Count != expectedCount)
            {
                ExportMessage = Words["export_changed"];
                return;
            }
            if (disposed) return;
            RecordExportData data = ExportData(found, frozenFilters);
            RecordExportOutcome outcome = await export(format, data, save, acceptUnrepresentable, CancellationToken.None).ConfigureAwait(true);
            if (disposed) return;
            // Only an unrepresentable result keeps a count above zero, together with the search
            // and filters needed to confirm it.
            unrepresentable = outcome.Kind == RecordExportKind.Unrepresentable ? outcome.UnrepresentableCharacters : 0;
            pendingFormat = format;
            pendingExportSearch = unrepresentable > 0 ? search : null;
            pendingExportFilters = unrepresentable > 0 ? frozenFilters : null;
            ExportMessage = outcome.Kind switch
            {
                RecordExportKind.Done => localiser.Plural(ReturnHistoryStringKeys.ExportDone, outcome.Rows,
                    new Dictionary<string, string> { ["count"] = formatter.Count(outcome.Rows) }),
                RecordExportKind.Unrepresentable => localiser.Plural(SalesHistoryStringKeys.ExportUnrepresentable, unrepresentable,
                    new Dictionary<string, string> { ["count"] = formatter.Count(unrepresentable) }),
                RecordExportKind.Refused => localiser.Text(SalesHistoryStringKeys.ExportRefused),
                RecordExportKind.FileFailed => localiser.Text(SalesHistoryStringKeys.ExportFileFailed),
                _ => string.Empty,
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed)
            {
                ExportMessage = localiser.Text(SalesHistoryStringKeys.ExportFileFailed);
            }
        }
        finally
        {
            actionBusy = false;
            if (!disposed) NotifyState();
        }
    }

    public void CancelExport()
    {
        // Dropping the frozen search and the count ends confirmation, so the next export starts
        // from the current filters.
        pendingExportSearch = null;
        pendingExportFilters = null;
        unrepresentable = 0;
        ExportMessage = string.Empty;
        NotifyState();
    }

    public void Dispose()
    {
        disposed = true;
        // The stamp and cancellations make every pending await return without touching state after
        // disposal.
        ++generation;
        reading?.Cancel();
        reading?.Dispose();
        typing?.Cancel();
        typing?.Dispose();
        Duration.Applied -= OnDurationApplied;
    }

    // --- localisation ------------------------------------------------------

    protected override void Resolve()
    {
        // Every public static ResourceKey field becomes a lookup entry keyed by its string form
        // minus the prefix, so the text for orders.returns.refund is read as Words["refund"].
        Words = typeof(ReturnHistoryStringKeys).GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(field => field.FieldType == typeof(ResourceKey))
            .Select(field => (ResourceKey)field.GetValue(null)!)
            .Where(key => key != ReturnHistoryStringKeys.Caption && key != ReturnHistoryStringKeys.ExportDone)
            .ToDictionary(key => key.ToString().Replace("orders.returns.", string.Empty, StringComparison.Ordinal),
                key => localiser.Text(key));
        TableChrome = TableChromeText.From(localiser, formatter);
        OutcomeOptions =
        [
            new(ReturnOutcomeKind.Refund, Words["refund"], string.Empty),
            new(ReturnOutcomeKind.Exchange, Words["exchange"], string.Empty),
        ];
        // Chosen outcomes are swapped for the new options with the same keys, so the selection
        // keeps its titles current in the new language. The field is assigned directly, so no
        // reload starts.
        outcomes = [.. OutcomeOptions.Where(option => outcomes.Any(chosen => Equals(chosen.Key, option.Key)))];
        ReceiptOptions =
        [
            new(ReturnReceiptKind.With, Words["with_receipt"], string.Empty),
            new(ReturnReceiptKind.Without, Words["without_receipt"], string.Empty),
        ];
        receipts = [.. ReceiptOptions.Where(option => receipts.Any(chosen => Equals(chosen.Key, option.Key)))];
        StatusOptions =
        [
            new(ReturnStatusKind.Standing, Words["status_standing"], string.Empty),
            new(ReturnStatusKind.Replaced, Words["status_replaced"], string.Empty),
            new(ReturnStatusKind.Voided, Words["status_voided"], string.Empty),
        ];
        statuses = [.. StatusOptions.Where(option => statuses.Any(chosen => Equals(chosen.Key, option.Key)))];
        // An open detail is rebuilt so that its texts follow the new Words.
        if (opened is not null)
        {
            Detail = new ReturnDetailViewModel(opened, formatter, Words, names);
        }
    }

    private string Text(string key, params (string Name, string Value)[] values)
        => localiser.Text(ResourceKey.For("orders.returns." + key), values.ToDictionary(value => value.Name, value => value.Value));

    internal static Dictionary<string, string> Pairs(params (string Name, string Value)[] values)
        => values.ToDictionary(value => value.Name, value => value.Value, StringComparer.Ordinal);

    /// <summary>
    /// Passes an empty property name, the INotifyPropertyChanged convention for all properties, so
    /// every binding re-reads at once.
    /// </summary>
    private void NotifyState() => Notify(string.Empty);

    private void Refuse(GuardVerdict verdict)
    {
        // A licence lock gets its own text; every other verdict shows the generic refusal. Either
        // way the rows and counts are emptied.
        Refusal = verdict == GuardVerdict.LicenceLocked
            ? localiser.Text(TalroVia.Presentation.Localisation.AccessStringKeys.LockedBackOffice)
            : Words["refused"];
        Rows.Clear();
        TotalRows = 0;
        EmptyText = string.Empty;
    }

    private void SetChoice(ref IReadOnlyList<PickerOption> field, IReadOnlyList<PickerOption>? value, string property)
    {
        // Null is stored as an empty selection.
        IReadOnlyList<PickerOption> read = value ?? [];
        // Selections with the same count and the same keys count as unchanged, so [A, B] after [B,
        // A] neither notifies nor reloads.
        if (ReferenceEquals(field, read) || (field.Count == read.Count && field.Select(option => option.Key)
            .ToHashSet().SetEquals(read.Select(option => option.Key)))) return;
        field = read;
        Notify(property);
        Reload();
    }

    private void Reload(bool resetPage = true)
    {
        if (suppress || disposed) return;
        if (resetPage) page = 0;
        // Any list change ends a pending export confirmation, because the kept search no longer
        // matches what is shown.
        CancelExport();
        _ = LoadAsync();
    }

    private void OnDurationApplied(object? sender, DurationSelection selection) => Reload();

    private void Debounce()
    {
        typing?.Cancel();
        typing?.Dispose();
        typing = new CancellationTokenSource();
        CancelRead();
        _ = DebouncedAsync(typing.Token);
    }

    private async Task DebouncedAsync(CancellationToken token)
    {
        try
        {
            // If typing continues within 350 ms, Debounce cancels this delay and only the last
            // change reloads.
            await Task.Delay(350, token).ConfigureAwait(true);
            Reload();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task IndicateAsync(int mine, CancellationToken token)
    {
        try
        {
            // Nothing is shown for reads under 400 ms. The spinner appears after that, and
            // cancelling is offered after a further 1,600 ms, about 2 s in all, while the same
            // read is still busy.
            await Task.Delay(400, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;
            ShowLoading = true;
            NotifyState();
            await Task.Delay(1600, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;
            CanCancelRead = true;
            NotifyState();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private ReturnHistorySearch Search(int limit, int offset) => new(
        Limit: limit,
        Offset: offset,
        CustomerUid: null,
        Number: number,
        UserUid: null,
        Reason: string.Empty,
        Outcome: null,
        FromBusinessDay: IsLimited ? earliest() : Duration.Selection.Range.From,
        ToBusinessDay: IsLimited ? today() : Duration.Selection.Range.To,
        SortByValue: sortColumn == nameof(ReturnRowViewModel.Value),
        Descending: sortDirection == ListSortDirection.Descending,
        CustomerUids: UidsOf(customers),
        UserUids: UidsOf(processors),
        Reasons: reasons.Count == 0 ? null : reasons.Select(option => option.Key).OfType<string>().ToArray(),
        Outcomes: outcomes.Count == 0 ? null : outcomes.Select(option => option.Key).OfType<ReturnOutcomeKind>().ToArray(),
        Receipts: receipts.Count == 0 ? null : receipts.Select(option => option.Key).OfType<ReturnReceiptKind>().ToArray(),
        Statuses: statuses.Count == 0 ? null : statuses.Select(option => option.Key).OfType<ReturnStatusKind>().ToArray());

    private static Guid[]? UidsOf(IReadOnlyList<PickerOption> choice) =>
        choice.Count == 0 ? null : choice.Select(option => option.Key).OfType<Guid>().ToArray();

    private string TitlesOf(IReadOnlyList<PickerOption> choice) =>
        string.Join(localiser.Text(ReturnHistoryStringKeys.ListSeparator), choice.Select(option => option.Title));

    private ReturnRowViewModel RowOf(ReturnHistoryRow h) => new(
        h.Uid,
        h.Number,
        formatter.DateAndTime(h.OccurredAtUtc),
        formatter.DateOf(h.OccurredAtUtc),
        formatter.TimeOf(h.OccurredAtUtc),
        h.WithoutInvoice ? Words["without_invoice"] : h.SaleNumber,
        h.CustomerName.Length == 0 ? Words["walk_in"] : h.CustomerName,
        h.Reason,
        SettlementText(h),
        Words[h.Outcome == ReturnOutcomeKind.Exchange ? "exchange" : "refund"],
        h.Outcome == ReturnOutcomeKind.Exchange ? StatusTone.Positive : StatusTone.Warn,
        formatter.AmountPlain(-h.Total),
        Words[h.Status switch { ReturnStatusKind.Replaced => "status_replaced", ReturnStatusKind.Voided => "status_voided", _ => "status_standing" }],
        h.Status switch { ReturnStatusKind.Replaced => StatusTone.Warn, ReturnStatusKind.Voided => StatusTone.Danger, _ => StatusTone.Neutral });

    /// <summary>Distinct settled-as methods — what the shopper was paid back in.</summary>
    private string SettlementText(ReturnHistoryRow h)
    {
        // An exchange is described by the difference. For example, a total of 40 against a
        // replacement of 55 gives 15, shown as paid more; a replacement of 30 gives -10, shown as
        // 10 cash back.
        if (h.Outcome == ReturnOutcomeKind.Exchange)
        {
            Money difference = h.ReplacementTotal - h.Total;
            return difference.IsZero
                ? Words["even_exchange"]
                : difference.ScaledUnits > 0
                    ? Text("paid_more", ("amount", formatter.AmountPlain(difference)))
                    : Text("cash_back", ("amount", formatter.AmountPlain(-difference)));
        }
        // Method names are deduplicated by ordinal comparison, and exchange-credit rows are
        // excluded; an account reduction adds the account word at the end.
        List<string> parts = [.. h.Settlement.Where(row => !ExchangeCredit.Is(row.MethodUid)).Select(row => row.MethodName).Distinct(StringComparer.Ordinal)];
        if (!h.AccountReduction.IsZero) parts.Add(Words["account"]);
        return string.Join(" · ", parts);
    }

    private string Filters(ReturnHistorySearch search)
    {
        List<string> chosen = [];
        // Labels are taken from the live choices, while the checks follow the search, so the text
        // matches what the query was given.
        if (search.CustomerUids is { Count: > 0 }) chosen.Add($"{Words["customer"]}: {TitlesOf(customers)}");
        if (search.Number.Length > 0) chosen.Add($"{Words["number"]}: {search.Number}");
        if (search.UserUids is { Count: > 0 }) chosen.Add($"{Words["processor"]}: {TitlesOf(processors)}");
        if (search.Reasons is { Count: > 0 }) chosen.Add($"{Words["reason"]}: {TitlesOf(reasons)}");
        if (search.Outcomes is { Count: > 0 }) chosen.Add($"{Words["outcome"]}: {TitlesOf(outcomes)}");
        if (search.Receipts is { Count: > 0 }) chosen.Add($"{Words["receipt"]}: {TitlesOf(receipts)}");
        if (search.Statuses is { Count: > 0 }) chosen.Add($"{Words["status"]}: {TitlesOf(statuses)}");
        // The date range is appended only when another filter is set, so an unfiltered empty list
        // shows the plain empty text.
        if (chosen.Count == 0) return string.Empty;
        chosen.Add($"{Words["duration"]}: {formatter.BusinessDate(search.FromBusinessDay!.Value)} – {formatter.BusinessDate(search.ToBusinessDay!.Value)}");
        return string.Join(", ", chosen);
    }

    private string ExportFilters(ReturnHistorySearch search)
    {
        string filters = Filters(search);
        // An export always names the date range, even when no other filter is set.
        return filters.Length > 0 ? filters : $"{formatter.BusinessDate(search.FromBusinessDay!.Value)} – {formatter.BusinessDate(search.ToBusinessDay!.Value)}";
    }

    private RecordExportData ExportData(IReadOnlyList<ReturnHistoryRow> found, string filters)
    {
        string title = Words["export_title"];
        // Only the value column is flagged true, and it is the only one whose cells carry a
        // number.
        IReadOnlyList<RecordExportColumn> columns =
        [
            new(Words["return"], false), new(Words["date"], false), new(Words["original_sale"], false), new(Words["customer"], false),
            new(Words["reason"], false), new(Words["settled_as"], false), new(Words["outcome"], false), new(Words["value"], true),
        ];
        List<IReadOnlyList<RecordExportCell>> rows = [.. found.Select(h =>
        {
            ReturnRowViewModel row = RowOf(h);
            return (IReadOnlyList<RecordExportCell>)
            [
                new(row.Number), new(row.Date), new(row.OriginalSale), new(row.Customer),
                new(row.Reason), new(row.Settlement), new(row.Outcome), new(row.Value, -h.Total.ToDecimal()),
            ];
        })];
        return new RecordExportData(title, filters, columns, rows);
    }
}
