using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Layout;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sales history: every sale the filters select, each row showing its
/// settlement; opening one shows it in the drawer.
/// </summary>
public sealed partial class SalesHistoryViewModel : LocalisedViewModel, IPageLifecycle, IDisposable
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 25;

    /// <summary>
    /// Rows per read when exporting; the export pages through the match set in steps of this size.
    /// </summary>
    private const int ExportBatch = 500;
    /// <summary>
    /// Upper limit on exported rows, checked after each batch, so the file may run up to one batch
    /// past it.
    /// </summary>
    private const int ExportCap = 20000;
    private const int PickerLimit = 20;
    private const int TypingDelayMilliseconds = 350;
    private readonly SaleListQuery list;
    private readonly SaleDetailQuery details;
    private readonly Func<UserActor?> actor;
    private readonly SalesHistoryLookups lookups;
    private readonly Currency currency;
    private IReadOnlyDictionary<Guid, string> staffNames = new Dictionary<Guid, string>();
    private IReadOnlyDictionary<Guid, string> locationNames = new Dictionary<Guid, string>();
    private Func<UserActor, Guid, CancellationToken, Task<SaleReprintOutcome>>? reprint;
    private Func<UserActor, Guid, string, CancellationToken, Task<SaleCorrectionStart>>? correct;
    private bool isCorrecting;
    private string correctionReason = string.Empty;
    private Func<UserActor, Guid, string, CancellationToken, Task<SaleVoidResult>>? voidSale;
    private bool isVoiding;
    private string voidReason = string.Empty;
    private Func<UserActor, Guid, CancellationToken, Task<SaleInvoiceOutcome>>? invoice;
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>>? export;
    private CancellationTokenSource? loading;
    private CancellationTokenSource? typing;
    private Task? lookupsRead;
    /// <summary>
    /// Raised by each load and by Dispose; a read whose captured version no longer matches is
    /// discarded.
    /// </summary>
    private int version;
    /// <summary>
    /// True while fields are changed in bulk, so each setter skips its own reload.
    /// </summary>
    private bool suppressReload;
    private IReadOnlyList<PickerOption> customers = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> products = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> servedBy = Array.Empty<PickerOption>();
    private PickerOption? branch;
    private string customerQuery = string.Empty;
    private string productQuery = string.Empty;
    private string invoiceQuery = string.Empty;
    private SaleTotalOperatorChoice totalOperator = null!;
    private int pageIndex;
    private string sortColumn = "Date";
    private ListSortDirection sortDirection = ListSortDirection.Descending;
    private bool isBusy;
    private bool narrowed;
    private DateOnly? windowStart;
    private string refusal = string.Empty;
    private string failure = string.Empty;
    private string notFound = string.Empty;
    private string emptyText = string.Empty;
    private string caption = string.Empty;
    private int totalRows;
    private SaleDetailViewModel? detail;
    private string receiptMessage = string.Empty;
    private string exportMessage = string.Empty;
    /// <summary>
    /// Positive while an export waits for the clerk to accept characters the format cannot hold;
    /// zero otherwise.
    /// </summary>
    private int pendingUnrepresentable;
    private TableExportFormat pendingFormat;

    /// <summary>The shell supplies the one lookups seam.</summary>
    /// <param name="list">The gated list read.</param>
    /// <param name="details">The gated detail read.</param>
    /// <param name="actor">The signed-in person, or null before a session.</param>
    /// <param name="lookups">The page's lookups.</param>
    /// <param name="localiser">The registry the page's text comes from.</param>
    /// <param name="formatter">The formatter the figures carry.</param>
    public SalesHistoryViewModel(
        SaleListQuery list,
        SaleDetailQuery details,
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        Func<UserActor?> actor,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        Func<DateOnly?> firstBusinessDay,
        SalesHistoryLookups lookups)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(lookups);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        ArgumentNullException.ThrowIfNull(firstBusinessDay);
        this.list = list;
        this.details = details;
        this.actor = actor;
        this.lookups = lookups;
        Localiser = localiser;
        Formatter = formatter;
        this.currency = currency;
        // The period runs from the shop's first business day (or any day before one is known) up
        // to today, never into the future.
        Duration = new DurationPickerViewModel(localiser, formatter, today, firstDayOfWeek, firstBusinessDay(),
            [ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.ThisWeek, ReportPreset.LastWeek,
                ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.Today, null, null, null);
        Duration.Applied += OnDurationApplied;
        // Both total boxes are optional amounts in the shop's money; an empty box is no bound.
        TotalFrom = new InputField(NumericRule.Money(formatter.Profile), localiser);
        TotalTo = new InputField(NumericRule.Money(formatter.Profile), localiser);
        TotalFrom.PropertyChanged += OnTotalChanged;
        TotalTo.PropertyChanged += OnTotalChanged;
        Rows = new BatchCollection<SaleRowViewModel>();
        CustomerOptions = new ObservableCollection<PickerOption>();
        ProductOptions = new ObservableCollection<PickerOption>();
        StaffOptions = new ObservableCollection<PickerOption>();
        BranchOptions = new ObservableCollection<PickerOption>();
        Resolve();
        // Set only after Resolve fills the choices; Resolve keeps the chosen comparison
        // when the language changes.
        totalOperator = TotalOperators[0];
    }

    /// <inheritdoc />
    public ILocaliser Localiser { get; }

    /// <summary>The formatter the figures carry.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The table's shared texts.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The period filter, reset by Clear all.</summary>
    public DurationPickerViewModel Duration { get; }

    /// <summary>The rows on the page, each with its settlement.</summary>
    public BatchCollection<SaleRowViewModel> Rows { get; }

    /// <summary>The customer filter's ticked choices.</summary>
    public IReadOnlyList<PickerOption> Customers
    {
        get => customers;
        set => SetChoice(ref customers, value, nameof(Customers));
    }

    /// <summary>The customer filter's query; each change refills the suggestions.</summary>
    public string CustomerQuery
    {
        get => customerQuery;
        set
        {
            if (string.Equals(customerQuery, value, StringComparison.Ordinal))
            {
                return;
            }
            customerQuery = value;
            Notify(nameof(CustomerQuery));
            _ = FillCustomersAsync(value);
        }
    }

    /// <summary>The customer filter's suggestion list.</summary>
    public ObservableCollection<PickerOption> CustomerOptions { get; }

    /// <summary>The product filter's ticked choices.</summary>
    public IReadOnlyList<PickerOption> Products
    {
        get => products;
        set => SetChoice(ref products, value, nameof(Products));
    }

    /// <summary>The product filter's query; refills the suggestions once it can be previewed.</summary>
    public string ProductQuery
    {
        get => productQuery;
        set
        {
            if (string.Equals(productQuery, value, StringComparison.Ordinal))
            {
                return;
            }
            productQuery = value;
            Notify(nameof(ProductQuery));
            _ = FillProductsAsync(value);
        }
    }

    /// <summary>The product filter's suggestion list.</summary>
    public ObservableCollection<PickerOption> ProductOptions { get; }

    /// <summary>The served-by filter's ticked choices.</summary>
    public IReadOnlyList<PickerOption> ServedBy
    {
        get => servedBy;
        set => SetChoice(ref servedBy, value, nameof(ServedBy));
    }

    /// <summary>The served-by picker's people.</summary>
    public IReadOnlyList<PickerOption> StaffOptions { get; private set; } = Array.Empty<PickerOption>();

    /// <summary>The invoice filter's query; debounced.</summary>
    public string InvoiceQuery
    {
        get => invoiceQuery;
        set
        {
            string next = value ?? string.Empty;
            if (string.Equals(invoiceQuery, next, StringComparison.Ordinal))
            {
                return;
            }
            invoiceQuery = next;
            Notify(nameof(InvoiceQuery));
            QueueDebouncedReload();
        }
    }

    /// <summary>The branch filter's one chosen branch, or no branch for every branch.</summary>
    public PickerOption? Branch
    {
        get => branch;
        set => SetFilter(ref branch, value, nameof(Branch));
    }

    /// <summary>The branch picker's branches.</summary>
    public IReadOnlyList<PickerOption> BranchOptions { get; private set; } = Array.Empty<PickerOption>();

    /// <summary>The total filter's comparison choices.</summary>
    public IReadOnlyList<SaleTotalOperatorChoice> TotalOperators { get; private set; } = Array.Empty<SaleTotalOperatorChoice>();

    /// <summary>The total filter's chosen comparison.</summary>
    public SaleTotalOperatorChoice TotalOperator
    {
        get => totalOperator;
        set
        {
            if (value is null || ReferenceEquals(value, totalOperator))
            {
                return;
            }
            totalOperator = value;
            Notify(nameof(TotalOperator));
            Notify(nameof(ShowTotalTo));
            Notify(nameof(AmountFromName));
            QueueReload(resetPage: true);
        }
    }

    /// <summary>The first bound of the total filter.</summary>
    public InputField TotalFrom { get; }

    /// <summary>The second bound, used only by the between comparison.</summary>
    public InputField TotalTo { get; }

    /// <summary>True when the comparison needs the second bound.</summary>
    public bool ShowTotalTo => totalOperator.Operator == SaleTotalOperator.Between;

    /// <summary>True when the machine has more than one branch to choose between.</summary>
    public bool ShowBranchFilter { get; private set; }

    /// <summary>Whether the served-by filter shows.</summary>
    public bool ShowStaffFilter { get; }

    /// <summary>The page number, zero-based; a step refreshes at once.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Negative pages and same-page writes are ignored.
            if (pageIndex == value || value < 0)
            {
                return;
            }
            pageIndex = value;
            Notify(nameof(PageIndex));
            // Writes made during a bulk change skip the read; the bulk change issues one itself.
            if (!suppressReload)
            {
                QueueReload(resetPage: false);
            }
        }
    }

    /// <summary>The grid's current sort column.</summary>
    public string SortColumn
    {
        get => sortColumn;
        set
        {
            // Set without reloading; SortBy is the path that also reads again.
            sortColumn = value;
            Notify(nameof(SortColumn));
        }
    }

    /// <summary>The grid's current sort direction.</summary>
    public ListSortDirection SortDirection
    {
        get => sortDirection;
        set
        {
            sortDirection = value;
            Notify(nameof(SortDirection));
        }
    }

    /// <summary>Busy flag; drives the loading band.</summary>
    public bool IsBusy => isBusy;

    /// <summary>Pages the current result holds.</summary>
    public int PageCount => totalRows == 0 ? 0 : (totalRows + PageSize - 1) / PageSize;

    /// <summary>How many rows match, before paging.</summary>
    public int TotalRows => totalRows;

    /// <summary>The result count above the grid.</summary>
    public string Caption => caption;

    /// <summary>The empty state, said exactly once when there are no rows.</summary>
    public string EmptyText => emptyText;

    /// <summary>The customer filter's display label.</summary>
    public string CustomerLabel { get; private set; } = string.Empty;

    /// <summary>The product filter's display label.</summary>
    public string ProductLabel { get; private set; } = string.Empty;

    /// <summary>The served-by filter's display label.</summary>
    public string StaffLabel { get; private set; } = string.Empty;

    /// <summary>The branch filter's display label.</summary>
    public string BranchLabel { get; private set; } = string.Empty;

    /// <summary>The duration filter's display label.</summary>
    public string DurationLabel { get; private set; } = string.Empty;

    /// <summary>The total filter's display label.</summary>
    public string TotalLabel { get; private set; } = string.Empty;

    /// <summary>Empty-suggestion text for the customer picker.</summary>
    public string AnyCustomerLabel { get; private set; } = string.Empty;

    /// <summary>Empty-suggestion text for the product picker.</summary>
    public string AnyProductLabel { get; private set; } = string.Empty;

    /// <summary>Empty-suggestion text for the served-by picker.</summary>
    public string AnyStaffLabel { get; private set; } = string.Empty;

    /// <summary>Empty-suggestion text for the branch picker.</summary>
    public string AllBranchesLabel { get; private set; } = string.Empty;

    /// <summary>The no-match text of the people pickers.</summary>
    public string NoMatchesLabel { get; private set; } = string.Empty;

    /// <summary>The customer search field's prompt.</summary>
    public string CustomerSearchLabel { get; private set; } = string.Empty;

    /// <summary>The served-by search field's prompt.</summary>
    public string StaffSearchLabel { get; private set; } = string.Empty;

    /// <summary>The product search field's prompt.</summary>
    public string ProductSearchLabel { get; private set; } = string.Empty;

    /// <summary>The no-suggestion text of the product picker.</summary>
    public string ProductEmptyLabel { get; private set; } = string.Empty;

    /// <summary>The invoice filter's display label.</summary>
    public string InvoiceLabel { get; private set; } = string.Empty;

    /// <summary>The invoice field's prompt.</summary>
    public string InvoiceSearchLabel { get; private set; } = string.Empty;

    /// <summary>The invoice field's clear button label.</summary>
    public string ClearInvoiceLabel { get; private set; } = string.Empty;

    /// <summary>Each filter's clear-button tooltip.</summary>
    public string ClearCustomerLabel { get; private set; } = string.Empty;

    /// <summary>Each filter's clear-button tooltip.</summary>
    public string ClearProductLabel { get; private set; } = string.Empty;

    /// <summary>Each filter's clear-button tooltip.</summary>
    public string ClearStaffLabel { get; private set; } = string.Empty;

    /// <summary>Each filter's clear-button tooltip.</summary>
    public string ClearBranchLabel { get; private set; } = string.Empty;

    /// <summary>The total bounds' placeholder.</summary>
    public string AmountPlaceholder { get; private set; } = string.Empty;

    /// <summary>The first total bound's accessible name.</summary>
    public string AmountFromName => ShowTotalTo
        ? TotalLabel + " " + AmountFromPlaceholder
        : TotalLabel;

    /// <summary>The second total bound's accessible name.</summary>
    public string AmountToName => TotalLabel + " " + AmountToPlaceholder;

    /// <summary>The first total bound's placeholder word.</summary>
    public string AmountFromPlaceholder { get; private set; } = string.Empty;

    /// <summary>The second total bound's placeholder word.</summary>
    public string AmountToPlaceholder { get; private set; } = string.Empty;

    /// <summary>Clear all's label.</summary>
    public string ClearAllLabel { get; private set; } = string.Empty;

    /// <summary>The receipt column's header text.</summary>
    public string ColumnReceipt { get; private set; } = string.Empty;

    /// <summary>The date column's header text.</summary>
    public string ColumnDate { get; private set; } = string.Empty;

    /// <summary>The customer column's header text.</summary>
    public string ColumnCustomer { get; private set; } = string.Empty;

    /// <summary>The payment column's header text.</summary>
    public string ColumnPayment { get; private set; } = string.Empty;

    /// <summary>The served-by column's header text.</summary>
    public string ColumnServedBy { get; private set; } = string.Empty;

    /// <summary>The items column's header text.</summary>
    public string ColumnItems { get; private set; } = string.Empty;

    /// <summary>The total column's header text.</summary>
    public string ColumnTotal { get; private set; } = string.Empty;

    /// <summary>The settlement column's header text.</summary>
    public string ColumnStatus { get; private set; } = string.Empty;

    /// <summary>A refusal, empty when none is showing.</summary>
    public string Refusal => refusal;

    /// <summary>True when a refusal is showing.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>A failed read, empty when none is showing.</summary>
    public string Failure => failure;

    /// <summary>Set when an opened sale could not be read.</summary>
    public string NotFound => notFound;

    /// <summary>The narrowing notice, empty unless the read narrowed the scope.</summary>
    public string NarrowedNotice => narrowed ? Localiser.Text(SalesHistoryStringKeys.Narrowed) : string.Empty;

    /// <summary>The window notice, empty unless one applies.</summary>
    public string WindowNotice => windowStart is null
        ? string.Empty
        : Localiser.Text(SalesHistoryStringKeys.WindowNote);

    /// <summary>True when any notice is showing.</summary>
    public bool HasNotice => NarrowedNotice.Length > 0 || WindowNotice.Length > 0 || notFound.Length > 0 || exportMessage.Length > 0 || failure.Length > 0;

    /// <summary>The export's outcome; empty before one has run.</summary>
    public string ExportMessage => exportMessage;

    /// <summary>True while an export waits for a decision on characters the file cannot keep.</summary>
    public bool IsExportConfirming => pendingUnrepresentable > 0;

    /// <summary>The export shortcut appears only for a clerk who may export sales.</summary>
    public bool IsExportAvailable => export is not null
        && actor() is { } who && who.Permissions.Has(ExportPermission);

    /// <summary>The permission the export needs, and only at that step.</summary>
    public static PermissionKey ExportPermission { get; } = PermissionKey.For("report.export.sales");

    /// <summary>The confirmation's lead-in, counting what the file cannot keep; empty when no confirmation is pending.</summary>
    public string ExportConfirmText
    {
        get => pendingUnrepresentable == 0
            ? string.Empty
            : Localiser.Plural(SalesHistoryStringKeys.ExportUnrepresentable, pendingUnrepresentable,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = Formatter.Count(pendingUnrepresentable)
                });
    }

    /// <summary>The confirmation's confirm action.</summary>
    public string ExportSaveAnywayLabel { get; private set; } = string.Empty;

    /// <summary>The confirmation's decline action.</summary>
    public string ExportCancelLabel { get; private set; } = string.Empty;

    /// <summary>The open sale, or null while the list shows.</summary>
    public SaleDetailViewModel? Detail => detail;

    /// <summary>True while a sale is open in the drawer.</summary>
    public bool IsDetailOpen => detail is not null;

    /// <summary>True while no sale is open.</summary>
    public bool IsListOpen => detail is null;

    /// <summary>The outcome of the last action on the open sale.</summary>
    public string ReceiptMessage => receiptMessage;

    /// <summary>True when an outcome is showing.</summary>
    public bool HasReceiptMessage => receiptMessage.Length > 0;

    /// <summary>Gives the detail its gated reprint.</summary>
    /// <param name="reprint">The shell's gated reprint.</param>
    public void AttachReprint(Func<UserActor, Guid, CancellationToken, Task<SaleReprintOutcome>> reprint)
    {
        ArgumentNullException.ThrowIfNull(reprint);
        this.reprint = reprint;
        Refresh();
    }

    /// <summary>True while the open sale may be corrected: paid or on credit, without a trade-in, by a clerk who holds the permission.</summary>
    public bool CanCorrect
        => correct is not null
            && detail is { Settlement: SaleSettlement.Paid or SaleSettlement.OnCredit, HasTradeIn: false }
            && actor() is { } who
            && who.Permissions.Has(TalroVia.Application.Security.Permissions.SalesCorrectDocument);

    /// <summary>True while the open sale is being opened for correction.</summary>
    public bool IsCorrecting => isCorrecting;

    /// <summary>The correction dialog's reason.</summary>
    public string CorrectionReason
    {
        get => correctionReason;
        set
        {
            correctionReason = value ?? string.Empty;
            Notify(nameof(CorrectionReason));
        }
    }

    /// <summary>Gives the detail its gated correction start.</summary>
    /// <param name="correct">The shell's gated start.</param>
    public void AttachCorrect(Func<UserActor, Guid, string, CancellationToken, Task<SaleCorrectionStart>> correct)
    {
        ArgumentNullException.ThrowIfNull(correct);
        this.correct = correct;
        Refresh();
    }

    /// <summary>True while the open sale may be voided: paid or on credit, by a clerk who holds the permission.</summary>
    public bool CanVoid
        => voidSale is not null
            && detail is { Settlement: SaleSettlement.Paid or SaleSettlement.OnCredit }
            && actor() is { } who
            && who.Permissions.Has(TalroVia.Application.Security.Permissions.SalesVoidSale);

    /// <summary>True while the open sale's void dialog is showing.</summary>
    public bool IsVoiding => isVoiding;

    /// <summary>The void dialog's reason.</summary>
    public string VoidReason
    {
        get => voidReason;
        set
        {
            voidReason = value ?? string.Empty;
            Notify(nameof(VoidReason));
        }
    }

    /// <summary>Gives the detail its gated void.</summary>
    /// <param name="voidSale">The shell's gated void.</param>
    public void AttachVoid(Func<UserActor, Guid, string, CancellationToken, Task<SaleVoidResult>> voidSale)
    {
        ArgumentNullException.ThrowIfNull(voidSale);
        this.voidSale = voidSale;
        Refresh();
    }

    /// <summary>Gives the detail its gated invoice printing.</summary>
    /// <param name="invoice">The shell's gated invoice.</param>
    public void AttachInvoice(Func<UserActor, Guid, CancellationToken, Task<SaleInvoiceOutcome>> invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        this.invoice = invoice;
        Refresh();
    }

    /// <summary>Gives the page its gated export.</summary>
    /// <param name="export">The shell's gated export.</param>
    public void AttachExport(Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> export)
    {
        ArgumentNullException.ThrowIfNull(export);
        this.export = export;
        Refresh();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        CustomerLabel = Localiser.Text(SalesHistoryStringKeys.FilterCustomer);
        ProductLabel = Localiser.Text(SalesHistoryStringKeys.FilterProduct);
        StaffLabel = Localiser.Text(SalesHistoryStringKeys.FilterServedBy);
        BranchLabel = Localiser.Text(SalesHistoryStringKeys.FilterBranch);
        DurationLabel = Localiser.Text(SalesHistoryStringKeys.FilterDuration);
        TotalLabel = Localiser.Text(SalesHistoryStringKeys.FilterTotal);
        AnyCustomerLabel = Localiser.Text(SalesHistoryStringKeys.AnyCustomer);
        AnyProductLabel = Localiser.Text(SalesHistoryStringKeys.AnyProduct);
        AnyStaffLabel = Localiser.Text(SalesHistoryStringKeys.AnyStaff);
        AllBranchesLabel = Localiser.Text(SalesHistoryStringKeys.AllBranches);
        NoMatchesLabel = Localiser.Text(SalesHistoryStringKeys.NoMatchingPeople);
        CustomerSearchLabel = Localiser.Text(SalesHistoryStringKeys.CustomerSearch);
        StaffSearchLabel = Localiser.Text(SalesHistoryStringKeys.StaffSearch);
        ProductSearchLabel = Localiser.Text(SalesHistoryStringKeys.ProductSearch);
        ProductEmptyLabel = Localiser.Text(SalesHistoryStringKeys.ProductEmpty);
        InvoiceLabel = Localiser.Text(SalesHistoryStringKeys.FilterInvoice);
        InvoiceSearchLabel = Localiser.Text(SalesHistoryStringKeys.InvoiceSearch);
        ClearInvoiceLabel = Localiser.Text(SalesHistoryStringKeys.InvoiceClear);
        ClearCustomerLabel = ClearName(CustomerLabel);
        ClearProductLabel = ClearName(ProductLabel);
        ClearStaffLabel = ClearName(StaffLabel);
        ClearBranchLabel = ClearName(BranchLabel);
        AmountPlaceholder = Localiser.Text(SalesHistoryStringKeys.AmountPlaceholder);
        AmountFromPlaceholder = Localiser.Text(SalesHistoryStringKeys.AmountFrom);
        AmountToPlaceholder = Localiser.Text(SalesHistoryStringKeys.AmountTo);
        ClearAllLabel = Localiser.Text(SalesHistoryStringKeys.ClearAll);
        ColumnReceipt = Localiser.Text(SalesHistoryStringKeys.ColumnReceipt);
        ColumnDate = Localiser.Text(SalesHistoryStringKeys.ColumnDate);
        ColumnCustomer = Localiser.Text(SalesHistoryStringKeys.ColumnCustomer);
        ColumnPayment = Localiser.Text(SalesHistoryStringKeys.ColumnPayment);
        ColumnServedBy = Localiser.Text(SalesHistoryStringKeys.ColumnServedBy);
        ColumnItems = Localiser.Text(SalesHistoryStringKeys.ColumnItems);
        ColumnTotal = Localiser.Text(SalesHistoryStringKeys.ColumnTotal);
        ColumnStatus = Localiser.Text(SalesHistoryStringKeys.ColumnStatus);
        ExportSaveAnywayLabel = Localiser.Text(SalesHistoryStringKeys.ExportSaveAnyway);
        ExportCancelLabel = Localiser.Text(SalesHistoryStringKeys.ExportCancel);
        TotalOperators = new[]
        {
            new SaleTotalOperatorChoice(SaleTotalOperator.AtLeast,
                Localiser.Text(SalesHistoryStringKeys.OperatorAtLeastSymbol),
                Localiser.Text(SalesHistoryStringKeys.OperatorAtLeast)),
            new SaleTotalOperatorChoice(SaleTotalOperator.AtMost,
                Localiser.Text(SalesHistoryStringKeys.OperatorAtMostSymbol),
                Localiser.Text(SalesHistoryStringKeys.OperatorAtMost)),
            new SaleTotalOperatorChoice(SaleTotalOperator.Between,
                Localiser.Text(SalesHistoryStringKeys.OperatorBetweenSymbol),
                Localiser.Text(SalesHistoryStringKeys.OperatorBetween))
        };
        // Null only on the first pass from the constructor; later passes map the chosen comparison
        // onto the newly built choice so reference checks still match.
        if (totalOperator is not null)
        {
            totalOperator = TotalOperators.Single(choice => choice.Operator == totalOperator.Operator);
        }
    }

    private string ClearName(string field)
        => Localiser.Text(SalesHistoryStringKeys.ClearFilter) + " " + field;

    private void SetFilter(ref PickerOption? field, PickerOption? value, string name)
    {
        // Options are compared by key, so an equal option in a new instance does not reload.
        if (ReferenceEquals(field, value) || Equals(field?.Key, value?.Key))
        {
            return;
        }
        field = value;
        Notify(name);
        QueueReload(resetPage: true);
    }

    private void SetChoice(ref IReadOnlyList<PickerOption> field, IReadOnlyList<PickerOption>? value, string name)
    {
        IReadOnlyList<PickerOption> next = value ?? Array.Empty<PickerOption>();
        // Choices are compared by key set regardless of order, so re-ticking the same items does
        // not reload.
        if (ReferenceEquals(field, next)
            || (field.Count == next.Count
                && field.Select(option => option.Key).ToHashSet().SetEquals(next.Select(option => option.Key))))
        {
            return;
        }
        field = next;
        Notify(name);
        QueueReload(resetPage: true);
    }

    private static Guid[]? UidsOf(IReadOnlyList<PickerOption> choice)
        => choice.Count == 0 ? null : choice.Select(option => option.Key).OfType<Guid>().ToArray();

    private string TitlesOf(IReadOnlyList<PickerOption> choice)
        => string.Join(Localiser.Text(SalesHistoryStringKeys.SummaryListSeparator), choice.Select(option => option.Title));

    /// <summary>Reads the list again, from the first page when the filters changed.</summary>
    /// <param name="resetPage">True when the change is an edit to the filters.</param>
    private void QueueReload(bool resetPage)
    {
        // Set while several fields change together, so that one batch of edits leads to a single
        // read.
        if (suppressReload)
        {
            return;
        }
        // Writes the field directly with reloads suppressed, so going back to page zero does not
        // start a second read through the PageIndex setter.
        if (resetPage && pageIndex != 0)
        {
            // Back to the first page without a second read.
            suppressReload = true;
            pageIndex = 0;
            suppressReload = false;
            Notify(nameof(PageIndex));
        }
        // Fire and forget; LoadAsync handles its own failures and its version check discards
        // superseded results.
        _ = LoadAsync();
    }

    private void OnDurationApplied(object? sender, DurationSelection selection) => QueueReload(resetPage: true);

    private void OnTotalChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only text edits reload; other property changes, such as validation, do not.
        if (e.PropertyName != nameof(InputField.Text))
        {
            return;
        }
        QueueDebouncedReload();
    }

    private void QueueDebouncedReload()
    {
        // Each keystroke cancels the pending delay, so the reload runs only once typing has paused
        // for the full delay.
        typing?.Cancel();
        typing?.Dispose();
        typing = new CancellationTokenSource();
        CancellationToken token = typing.Token;
        _ = DebouncedReloadAsync(token);
    }

    private async Task DebouncedReloadAsync(CancellationToken token)
    {
        try
        {
            // Resumes on the UI context, because the reload touches bound state.
            await Task.Delay(TypingDelayMilliseconds, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke or Clear all replaced this wait; that caller owns the reload.
            return;
        }
        QueueReload(resetPage: true);
    }

    /// <summary>
    /// The lookups are read once and the same task is shared by every caller; a failed read clears
    /// the task so the next caller tries again.
    /// </summary>
    private Task EnsureLookupsAsync() => lookupsRead ??= ReadLookupsAsync();

    private async Task ReadLookupsAsync()
    {
        try
        {
            (IReadOnlyList<SaleHistoryChoice> staff, IReadOnlyList<SaleHistoryChoice> locations,
                IReadOnlyList<PickerOption> suggestions) = await Task.Run(
                    () => (lookups.Staff(),
                        lookups.Locations(),
                        lookups.Customers(string.Empty))).ConfigureAwait(true);
            // ToDictionary throws on a duplicate Uid, which lands in the catch below and allows a
            // retry.
            staffNames = staff.ToDictionary(choice => choice.Uid, choice => choice.Name);
            locationNames = locations.ToDictionary(choice => choice.Uid, choice => choice.Name);
            var staffOptions = new List<PickerOption>();
            staffOptions.AddRange(staff.Select(
                choice => new PickerOption(choice.Uid, choice.Name, string.Empty, null, string.Empty, false, false, string.Empty, StatusTone.Neutral, false)));
            StaffOptions = new ReadOnlyCollection<PickerOption>(staffOptions);
            var branchOptions = new List<PickerOption>();
            branchOptions.AddRange(locations.Select(
                choice => new PickerOption(choice.Uid, choice.Name, string.Empty, null, string.Empty, false, false, string.Empty, StatusTone.Neutral, false)));
            BranchOptions = new ReadOnlyCollection<PickerOption>(branchOptions);
            // A single branch makes the branch filter pointless, so it is shown only for two or
            // more.
            ShowBranchFilter = locations.Count >= 2;
            // Once the clerk has started typing, their own search owns the suggestions, and the
            // seed list must not overwrite it.
            if (customerQuery.Length == 0)
            {
                // Seeds the suggestions while the clerk has typed nothing.
                KeptPageRefresh.Replace(CustomerOptions, suggestions);
            }
            Notify(nameof(StaffOptions));
            Notify(nameof(BranchOptions));
            Notify(nameof(ShowBranchFilter));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Forgets the failed task so a later call retries instead of rethrowing the same error
            // forever.
            lookupsRead = null;
            throw;
        }
    }

    /// <summary>
    /// Lookup errors are swallowed so a failing search leaves the old suggestions in place rather
    /// than breaking typing.
    /// </summary>
    private async Task FillCustomersAsync(string term)
    {
        IReadOnlyList<PickerOption> match;
        try
        {
            match = await Task.Run(() => lookups.Customers(term)).ConfigureAwait(true);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return;
        }
        // An answer for a query the clerk has since changed is dropped, so a slow reply cannot
        // overwrite newer suggestions.
        if (!string.Equals(term, customerQuery, StringComparison.Ordinal))
        {
            return;
        }
        CustomerOptions.Clear();
        foreach (PickerOption option in match)
        {
            CustomerOptions.Add(option);
        }
    }

    /// <summary>
    /// The term is captured before the await so a slower, earlier search can be recognised as stale
    /// and discarded.
    /// </summary>
    private async Task FillProductsAsync(string term)
    {
        string asked = term;
        // A term that cannot be previewed clears the suggestions without searching.
        if (!ProductSearchModes.IsPreviewable(term))
        {
            ProductOptions.Clear();
            return;
        }
        IReadOnlyList<PickerOption> match = await lookups.Products(term, CancellationToken.None).ConfigureAwait(true);
        if (!string.Equals(asked, productQuery, StringComparison.Ordinal))
        {
            return;
        }
        ProductOptions.Clear();
        // Only the first PickerLimit (20) matches are offered, whatever the lookup returns.
        foreach (PickerOption option in match.Take(PickerLimit))
        {
            ProductOptions.Add(option);
        }
    }

    /// <summary>
    /// Limit and offset are passed in because both the page read and the export's batched read
    /// build their search here.
    /// </summary>
    private SaleSearch BuildSearch(int limit, int offset)
    {
        ReportRange range = Duration.Selection.Range;
        (long? minimum, long? maximum) = TotalBounds();
        return new SaleSearch(
            FromBusinessDay: range.From,
            ToBusinessDay: range.To,
            MinimumTotalScaledUnits: minimum,
            MaximumTotalScaledUnits: maximum,
            Limit: limit,
            Text: invoiceQuery.Trim(),
            TextFields: invoiceQuery.Trim().Length > 0
                ? SaleTextFields.Number
                : SaleTextFields.None,
            Offset: offset,
            SortBy: SortOf(sortColumn),
            Descending: sortDirection == ListSortDirection.Descending,
            LocationUid: branch?.Key is Guid sourceBranch ? sourceBranch : null,
            CustomerUids: UidsOf(customers),
            ProductUids: UidsOf(products),
            UserUids: UidsOf(servedBy));
    }

    /// <summary>
    /// Bounds are in the currency's scaled units; an empty or unparsable field gives null, meaning
    /// no bound on that side.
    /// </summary>
    private (long? Minimum, long? Maximum) TotalBounds()
    {
        long? from = TotalFrom.TryGetMoney(currency, out Money low) ? low.ScaledUnits : null;
        long? to = TotalTo.TryGetMoney(currency, out Money high) ? high.ScaledUnits : null;
        return totalOperator.Operator switch
        {
            SaleTotalOperator.AtLeast => (from, null),
            SaleTotalOperator.AtMost => (null, from),
            _ => from is { } first && to is { } second ? (Math.Min(first, second), Math.Max(first, second)) : (from, to)
        };
    }

    /// <summary>
    /// Sorting by an unknown column falls back to date, so a header the server cannot sort by still
    /// yields a date order.
    /// </summary>
    private static SaleSortColumn SortOf(string path) => path switch
    {
        "Total" => SaleSortColumn.Total,
        "Items" => SaleSortColumn.Items,
        _ => SaleSortColumn.Date
    };

    private void Apply(SaleListResult result)
    {
        // A successful read clears any earlier refusal or failure so stale warnings do not stay up
        // next to fresh rows.
        refusal = string.Empty;
        failure = string.Empty;
        Notify(nameof(Failure));
        narrowed = result.NarrowedToOwn;
        windowStart = result.WindowStart;
        // The total counts every match before paging and drives both the caption and the page
        // count.
        totalRows = result.Page.TotalMatches;
        Rows.ReplaceAll(result.Page.Rows.Select(RowOf));
        caption = Localiser.Plural(SalesHistoryStringKeys.CountCaption, totalRows,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(totalRows) });
        // With no rows the text says which filters were active, or the plain empty text when
        // nothing narrows the list beyond the period.
        emptyText = Rows.Count > 0
            ? string.Empty
            : ActiveFilters() is { Length: > 0 } filters
                ? Localiser.Text(SalesHistoryStringKeys.EmptyFiltered,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["filters"] = filters })
                : Localiser.Text(SalesHistoryStringKeys.EmptyNone);
        NotifyResult();
    }

    private SaleRowViewModel RowOf(SaleListRow row)
    {
        SaleSummary summary = row.Summary;
        (string status, StatusTone tone) = StatusOf(row.Settlement);
        return new SaleRowViewModel(
            summary.Uid,
            summary.BusinessNumber,
            Formatter.DateAndTime(summary.OccurredAtUtc),
            summary.CustomerUid != Guid.Empty && summary.CustomerName.Length > 0
                ? summary.CustomerName
                : Localiser.Text(SalesHistoryStringKeys.WalkIn),
            summary.PaymentMethods,
            NameOf(staffNames, summary.UserUid),
            summary.LineCount,
            Formatter.Count(summary.LineCount),
            Formatter.AmountPlain(summary.Total),
            row.Settlement,
            status,
            tone);
    }

    /// <summary>
    /// Any settlement not listed, voided included, shows as voided in the danger tone.
    /// </summary>
    private (string Status, StatusTone Tone) StatusOf(SaleSettlement settlement) => settlement switch
    {
        SaleSettlement.Paid => (Localiser.Text(SalesHistoryStringKeys.StatusPaid), StatusTone.Positive),
        SaleSettlement.OnCredit => (Localiser.Text(SalesHistoryStringKeys.StatusOnCredit), StatusTone.Warn),
        SaleSettlement.PartlyRefunded => (Localiser.Text(SalesHistoryStringKeys.StatusPartlyRefunded), StatusTone.Neutral),
        SaleSettlement.Refunded => (Localiser.Text(SalesHistoryStringKeys.StatusRefunded), StatusTone.Danger),
        _ => (Localiser.Text(SalesHistoryStringKeys.StatusVoided), StatusTone.Danger)
    };

    /// <summary>
    /// An unknown staff or location id gives an empty name rather than throwing.
    /// </summary>
    private static string NameOf(IReadOnlyDictionary<Guid, string> names, Guid uid)
        => names.TryGetValue(uid, out string? name) ? name : string.Empty;

    private string ActiveFilters()
    {
        var parts = new List<string>();
        if (invoiceQuery.Trim() is { Length: > 0 } invoice)
        {
            Add(InvoiceLabel, invoice);
        }
        if (customers.Count > 0)
        {
            Add(CustomerLabel, TitlesOf(customers));
        }
        if (products.Count > 0)
        {
            Add(ProductLabel, TitlesOf(products));
        }
        if (servedBy.Count > 0)
        {
            Add(StaffLabel, TitlesOf(servedBy));
        }
        if (branch is not null)
        {
            Add(BranchLabel, branch.Title);
        }
        // The period is always added, so a list with only one part means nothing but the period is
        // active.
        Add(DurationLabel, Duration.Name + " " + Duration.Dates);
        (long? minimum, long? maximum) = TotalBounds();
        string total = minimum is not null && maximum is not null
            ? Localiser.Text(SalesHistoryStringKeys.SummaryTotalBetween, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["from"] = Formatter.AmountPlain(Money.FromScaledUnits(minimum.Value, currency)),
                ["to"] = Formatter.AmountPlain(Money.FromScaledUnits(maximum.Value, currency))
            })
            : minimum is not null
            ? Localiser.Text(SalesHistoryStringKeys.SummaryTotalMin, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Formatter.AmountPlain(Money.FromScaledUnits(minimum.Value, currency))
            })
            : maximum is not null
                ? Localiser.Text(SalesHistoryStringKeys.SummaryTotalMax, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = Formatter.AmountPlain(Money.FromScaledUnits(maximum.Value, currency))
                })
                : string.Empty;
        if (total.Length > 0)
        {
            parts.Add(total);
        }
        // When only the period part is present and no other filter is set, no filter summary is
        // given, so the empty text reads as the plain empty text.
        return parts.Count == 1 && invoiceQuery.Trim().Length == 0 && customers.Count == 0 && products.Count == 0 && servedBy.Count == 0 && branch is null && minimum is null && maximum is null
            ? string.Empty
            : string.Join(", ", parts);

        void Add(string label, string value)
            => parts.Add(Localiser.Text(SalesHistoryStringKeys.SummaryItem,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["label"] = label, ["value"] = value }));
    }

    private RecordExportData ExportData(IReadOnlyList<SaleListRow> sales)
    {
        var columns = new[]
        {
            new RecordExportColumn(ColumnReceipt, IsMoney: false),
            new RecordExportColumn(ColumnDate, false),
            new RecordExportColumn(ColumnCustomer, false),
            new RecordExportColumn(ColumnPayment, false),
            new RecordExportColumn(ColumnServedBy, false),
            new RecordExportColumn(ColumnItems, false),
            new RecordExportColumn(ColumnTotal, true),
            new RecordExportColumn(ColumnStatus, false)
        };
        // Export cells reuse the grid's row text so the file matches the screen; items and total
        // also carry raw numbers for formats that keep values.
        IReadOnlyList<RecordExportCell>[] rows = sales.Select(row =>
        {
            SaleSummary summary = row.Summary;
            SaleRowViewModel cells = RowOf(row);
            var values = new List<RecordExportCell>();
            values.Add(new RecordExportCell(cells.Receipt, null));
            values.Add(new RecordExportCell(cells.Date, null));
            values.Add(new RecordExportCell(cells.Customer, null));
            values.Add(new RecordExportCell(cells.Payment, null));
            values.Add(new RecordExportCell(cells.ServedBy, null));
            values.Add(new RecordExportCell(cells.ItemsText, summary.LineCount));
            values.Add(new RecordExportCell(cells.TotalText, summary.Total.ToDecimal()));
            values.Add(new RecordExportCell(cells.StatusText, null));
            return (IReadOnlyList<RecordExportCell>)values;
        }).ToArray();
        string filters = ActiveFilters();
        return new RecordExportData(
            Localiser.Text(SalesHistoryStringKeys.ExportTitle),
            Localiser.Text(SalesHistoryStringKeys.ExportFilters,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["filters"] = filters.Length > 0
                        ? filters
                        : Duration.Name + " " + Duration.Dates
                }),
            columns,
            rows);
    }

    /// <summary>
    /// A refusal empties the grid and counts, so nothing the clerk may not see stays on screen.
    /// </summary>
    private void Refuse(string text)
    {
        refusal = text;
        Rows.Clear();
        totalRows = 0;
        caption = string.Empty;
        emptyText = string.Empty;
        SetBusy(false);
        NotifyResult();
    }

    private void SetBusy(bool value)
    {
        if (isBusy == value)
        {
            return;
        }
        isBusy = value;
        Notify(nameof(IsBusy));
    }

    private void SetExportMessage(string text)
    {
        exportMessage = text;
        Notify(nameof(ExportMessage));
        Notify(nameof(HasNotice));
    }

    private void NotifyResult()
    {
        Notify(nameof(TotalRows));
        Notify(nameof(PageCount));
        Notify(nameof(Caption));
        Notify(nameof(EmptyText));
        Notify(nameof(NarrowedNotice));
        Notify(nameof(WindowNotice));
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
        Notify(nameof(HasNotice));
        Notify(nameof(IsExportAvailable));
    }

    private void NotifyDetail()
    {
        // Any open correction or void question is shut whenever the drawer opens, closes or
        // reloads, so it never carries over to another sale.
        isCorrecting = false;
        correctionReason = string.Empty;
        isVoiding = false;
        voidReason = string.Empty;
        Notify(nameof(IsCorrecting));
        Notify(nameof(CorrectionReason));
        Notify(nameof(CanCorrect));
        Notify(nameof(IsVoiding));
        Notify(nameof(VoidReason));
        Notify(nameof(CanVoid));
        Notify(nameof(Detail));
        Notify(nameof(IsDetailOpen));
        Notify(nameof(IsListOpen));
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
        Notify(nameof(CanReprint));
        Notify(nameof(CanOpenInvoice));
        Notify(nameof(NotFound));
        Notify(nameof(HasNotice));
    }

    /// <summary>True while printing the invoice is allowed, the till's reprint permission.</summary>
    public bool CanOpenInvoice => invoice is not null && CanReprint;

    /// <summary>Raised with the invoice PDF so the shell can open it in the viewer.</summary>
    public event EventHandler<SaleInvoiceOutcome>? InvoiceReady;

    /// <summary>Reads the selected page, discarding anything still in flight.</summary>
    /// <param name="cancellationToken">Stops the load.</param>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a fresh version number; any read that finishes after a newer one started
        // sees a mismatch and drops its result, so an older answer never overwrites a newer one.
        int mine = ++version;
        // The previous load's token is cancelled before the new source replaces it, so only the
        // latest read keeps running to completion.
        loading?.Cancel();
        loading?.Dispose();
        // Linked to the caller's token so either the caller or a newer load can stop this read.
        loading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = loading.Token;
        UserActor? who = actor();
        // With no signed-in person the page shows the view refusal instead of reading anything.
        if (who is null)
        {
            Refuse(Localiser.Text(SalesHistoryStringKeys.RefusedView));
            return;
        }
        SetBusy(true);
        // The offset is the zero-based page times the page size; page 2 (the third page) starts at
        // row 50.
        SaleSearch search = BuildSearch(PageSize, PageIndex * PageSize);
        try
        {
            // Staff and branch names must be in hand before rows are built, or the served-by
            // column would come out blank.
            await EnsureLookupsAsync().ConfigureAwait(true);
            GuardedOutcome<SaleListResult> outcome = await Task.Run(
                () => list.InvokeAsync(who, search, token), token).ConfigureAwait(true);
            // A newer load has started since this one began; its result wins and this one is
            // dropped silently.
            if (mine != version)
            {
                return;
            }
            // Locked and any other refusal each get their own text; the rows are cleared rather
            // than left stale.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                Refuse(Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                    ? SalesHistoryStringKeys.RefusedLocked
                    : SalesHistoryStringKeys.RefusedView));
                return;
            }
            Apply(outcome.Result);
        }
        catch (OperationCanceledException)
        {
            // The search was replaced; nothing to show.
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only the newest load may report a failure, so an outdated read cannot paint an error
            // over a good result.
            if (mine == version)
            {
                failure = Localiser.Text(SalesHistoryStringKeys.LoadFailed);
                Notify(nameof(Failure));
                Notify(nameof(HasNotice));
            }
        }
        finally
        {
            // Only the newest load clears the busy flag; an outdated one finishing must not hide
            // the band while the current read still runs.
            if (mine == version)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>Refreshes on every arrival but the first.</summary>
    /// <param name="firstTime">True only on the very first arrival.</param>
    public void OnShown(bool firstTime)
    {
        // The first arrival is left alone; after that each return reloads the page in place.
        if (firstTime)
        {
            return;
        }
        _ = KeptPageRefresh.RunAsync(() => LoadAsync());
    }

    /// <summary>Nothing to do on leaving.</summary>
    public void OnHidden()
    {
    }

    /// <summary>Opens one sale in the drawer.</summary>
    /// <param name="uid">The document opened.</param>
    /// <param name="cancellationToken">Stops the load.</param>
    public async Task OpenAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        // Earlier messages are cleared before the read so a new open starts with no leftover
        // notice.
        notFound = string.Empty;
        receiptMessage = string.Empty;
        UserActor? who = actor();
        if (who is null)
        {
            return;
        }
        await EnsureLookupsAsync().ConfigureAwait(true);
        (GuardedOutcome<SaleDetail> outcome, string register) = await Task.Run(
            async () =>
            {
                // The register name is looked up only for an allowed read that returned a sale;
                // otherwise it stays empty.
                GuardedOutcome<SaleDetail> result = await details.InvokeAsync(who, uid, cancellationToken).ConfigureAwait(false);
                string name = result.Verdict == GuardVerdict.Executed && result.Result is { } read
                    ? lookups.RegisterName(read.RegisterUid)
                    : string.Empty;
                return (result, name);
            },
            cancellationToken).ConfigureAwait(true);
        // A refusal and a missing sale look the same here: both show as not found, and the drawer
        // stays as it was.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } found)
        {
            notFound = Localiser.Text(SalesHistoryStringKeys.NotFound);
            Notify(nameof(NotFound));
            Notify(nameof(HasNotice));
            return;
        }
        (string status, StatusTone tone) = StatusOf(found.Settlement);
        SaleSummary summary = found.Document.Summary;
        detail = new SaleDetailViewModel(found, Localiser, Formatter,
            NameOf(staffNames, summary.UserUid), NameOf(locationNames, found.LocationUid), register, status, tone);
        NotifyDetail();
    }

    /// <summary>Closes the drawer and forgets its message.</summary>
    public void CloseDetail()
    {
        if (detail is null)
        {
            return;
        }
        detail = null;
        receiptMessage = string.Empty;
        NotifyDetail();
    }

    /// <summary>
    /// Every filter cleared at once, the page back to its first, the period
    /// reset, and the list read again.
    /// </summary>
    public void ClearAll()
    {
        // Every field is written directly while reloads are held back; the period reset would
        // otherwise start its own read.
        suppressReload = true;
        try
        {
            customers = Array.Empty<PickerOption>();
            products = Array.Empty<PickerOption>();
            servedBy = Array.Empty<PickerOption>();
            branch = null;
            customerQuery = string.Empty;
            productQuery = string.Empty;
            invoiceQuery = string.Empty;
            totalOperator = TotalOperators[0];
            TotalFrom.Clear();
            TotalTo.Clear();
            pageIndex = 0;
            Duration.Reset();
        }
        finally
        {
            suppressReload = false;
        }
        // A pending debounced reload is dropped so it cannot run after the single reload below.
        typing?.Cancel();
        // Refills the customer suggestions with the unfiltered list, as on first load.
        _ = FillCustomersAsync(string.Empty);
        ProductOptions.Clear();
        Notify(nameof(Customers));
        Notify(nameof(Products));
        Notify(nameof(ServedBy));
        Notify(nameof(InvoiceQuery));
        Refresh();
        // The single read for the whole reset; pageIndex is already zero, so it reads page one
        // once.
        QueueReload(resetPage: true);
    }

    /// <summary>One header sorts the whole result, from the first row; restarting at the first page is the same edit rule as every other filter control.</summary>
    /// <param name="memberPath">The header visited.</param>
    /// <param name="direction">Its new direction.</param>
    public void SortBy(string memberPath, ListSortDirection direction)
    {
        // A new sort goes back to the first page, because the rows on the current page would
        // otherwise change meaning.
        sortColumn = memberPath;
        sortDirection = direction;
        QueueReload(resetPage: true);
    }

    /// <summary>Opens the detail's own question, blanking any answer a previous attempt left behind.</summary>
    public void BeginCorrecting()
    {
        if (!CanCorrect)
        {
            return;
        }
        isCorrecting = true;
        correctionReason = string.Empty;
        receiptMessage = string.Empty;
        NotifyCorrecting();
    }

    /// <summary>Shuts the question without correcting; the sale is untouched.</summary>
    public void CancelCorrecting()
    {
        isCorrecting = false;
        correctionReason = string.Empty;
        NotifyCorrecting();
    }

    /// <summary>Runs the shell's correction start with the typed reason.</summary>
    /// <param name="cancellationToken">Stops it.</param>
    public async Task ConfirmCorrectionAsync(CancellationToken cancellationToken = default)
    {
        SaleDetailViewModel? sale = detail;
        Func<UserActor, Guid, string, CancellationToken, Task<SaleCorrectionStart>>? action = correct;
        UserActor? who = actor();
        if (sale is null || action is null || who is null)
        {
            return;
        }
        // A reason of only spaces counts as none and is refused here without calling the shell.
        string reason = correctionReason.Trim();
        if (reason.Length == 0)
        {
            receiptMessage = Localiser.Text(SalesHistoryStringKeys.CorrectReasonRequired);
            Notify(nameof(ReceiptMessage));
            Notify(nameof(HasReceiptMessage));
            return;
        }
        SaleCorrectionStart begun = await action(who, sale.Uid, reason, cancellationToken).ConfigureAwait(true);
        // Once the correction has opened, the question closes and no message is left over.
        if (begun.Kind == SaleCorrectionStartKind.Opened)
        {
            isCorrecting = false;
            correctionReason = string.Empty;
            receiptMessage = string.Empty;
        }
        else
        {
            receiptMessage = Localiser.Text(begun.Kind switch
            {
                SaleCorrectionStartKind.Denied => SalesHistoryStringKeys.CorrectDenied,
                SaleCorrectionStartKind.CartNotEmpty => SalesHistoryStringKeys.CorrectCartNotEmpty,
                SaleCorrectionStartKind.Declined => begun.Verdict switch
                {
                    SaleCorrectionVerdict.ReasonRequired => SalesHistoryStringKeys.CorrectReasonRequired,
                    SaleCorrectionVerdict.UnknownSale => SalesHistoryStringKeys.CorrectUnknownSale,
                    SaleCorrectionVerdict.AlreadyVoided => SalesHistoryStringKeys.CorrectAlreadyVoided,
                    SaleCorrectionVerdict.HasReturns => SalesHistoryStringKeys.CorrectHasReturns,
                    SaleCorrectionVerdict.IsExchange => SalesHistoryStringKeys.CorrectIsExchange,
                    SaleCorrectionVerdict.UsedStoreCredit => SalesHistoryStringKeys.CorrectUsedStoreCredit,
                    SaleCorrectionVerdict.SessionClosed => SalesHistoryStringKeys.CorrectSessionClosed,
                    SaleCorrectionVerdict.NotReopenable => SalesHistoryStringKeys.CorrectNotReopenable,
                    SaleCorrectionVerdict.HasTradeIn => TradeInUndoStringKeys.CorrectHasTradeIn,
                    _ => SalesHistoryStringKeys.CorrectFailed
                },
                _ => SalesHistoryStringKeys.CorrectFailed
            });
        }
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
        NotifyCorrecting();
    }

    private void NotifyCorrecting()
    {
        Notify(nameof(IsCorrecting));
        Notify(nameof(CorrectionReason));
        Notify(nameof(CanCorrect));
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
    }

    /// <summary>Opens the detail's void question, blanking any answer a previous attempt left behind.</summary>
    public void BeginVoiding()
    {
        if (!CanVoid)
        {
            return;
        }
        isVoiding = true;
        voidReason = string.Empty;
        receiptMessage = string.Empty;
        NotifyVoiding();
    }

    /// <summary>Shuts the question without voiding; the sale is untouched.</summary>
    public void CancelVoiding()
    {
        isVoiding = false;
        voidReason = string.Empty;
        NotifyVoiding();
    }

    /// <summary>Runs the shell's void with the typed reason.</summary>
    /// <param name="cancellationToken">Stops it.</param>
    public async Task ConfirmVoidAsync(CancellationToken cancellationToken = default)
    {
        SaleDetailViewModel? sale = detail;
        Func<UserActor, Guid, string, CancellationToken, Task<SaleVoidResult>>? action = voidSale;
        UserActor? who = actor();
        if (sale is null || action is null || who is null)
        {
            return;
        }
        string reason = voidReason.Trim();
        if (reason.Length == 0)
        {
            receiptMessage = Localiser.Text(SalesHistoryStringKeys.VoidReasonRequired);
            Notify(nameof(ReceiptMessage));
            Notify(nameof(HasReceiptMessage));
            return;
        }
        // The sale, action and clerk are captured before awaiting so a drawer closed meanwhile
        // does not change which sale is voided.
        SaleVoidResult result = await action(who, sale.Uid, reason, cancellationToken).ConfigureAwait(true);
        if (result.Kind == SaleVoidKind.Voided)
        {
            isVoiding = false;
            voidReason = string.Empty;
            string done = Localiser.Text(SalesHistoryStringKeys.VoidDone, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                // A receipt number is an identity, not prose: it keeps its
                // own direction inside the running sentence.
                ["receipt"] = DocumentNumberText.Isolate(sale.Receipt)
            });
            string credit = result.CreditHeld is { } held
                ? Localiser.Text(SalesHistoryStringKeys.VoidLeftCredit, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = result.CustomerName,
                    ["amount"] = Formatter.Amount(held)
                })
                : string.Empty;
            // The sale is reopened to show its new settlement, and the list refreshes in place
            // without leaving the current page.
            await OpenAsync(sale.Uid, cancellationToken).ConfigureAwait(true);
            QueueReload(resetPage: false);
            // Set after reopening, because OpenAsync clears the receipt message.
            receiptMessage = credit.Length > 0 ? done + " " + credit : done;
        }
        else
        {
            ResourceKey key = result.Kind switch
            {
                SaleVoidKind.Denied => SalesHistoryStringKeys.VoidDenied,
                SaleVoidKind.Declined => result.Verdict switch
                {
                    VoidVerdict.ReasonRequired => SalesHistoryStringKeys.VoidReasonRequired,
                    VoidVerdict.UnknownSale => SalesHistoryStringKeys.CorrectUnknownSale,
                    VoidVerdict.AlreadyVoided => SalesHistoryStringKeys.VoidAlreadyVoided,
                    VoidVerdict.PartlyReturned => SalesHistoryStringKeys.VoidHasReturns,
                    VoidVerdict.IsExchange => SalesHistoryStringKeys.VoidIsExchange,
                    VoidVerdict.NoOpenSession => SalesHistoryStringKeys.VoidNoSession,
                    VoidVerdict.TradeInDeviceGone => TradeInUndoStringKeys.VoidDeviceGone,
                    VoidVerdict.TradeInDeviceUnknown => TradeInUndoStringKeys.VoidDeviceUnknown,
                    VoidVerdict.TradeInNeedsProfessional => TradeInUndoStringKeys.VoidNeedsProfessional,
                    VoidVerdict.StoreCreditNeedsProfessional => StoreCreditStringKeys.VoidNeedsProfessional,
                    _ => SalesHistoryStringKeys.VoidFailed
                },
                _ => SalesHistoryStringKeys.VoidFailed
            };
            // Only the two device verdicts fill a device name into their text.
            receiptMessage = result.Verdict is VoidVerdict.TradeInDeviceGone or VoidVerdict.TradeInDeviceUnknown
                ? Localiser.Text(key,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["device"] = result.Detail })
                : Localiser.Text(key);
        }
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
        NotifyVoiding();
    }

    private void NotifyVoiding()
    {
        Notify(nameof(IsVoiding));
        Notify(nameof(VoidReason));
        Notify(nameof(CanVoid));
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
    }

    /// <summary>True while the reprint is allowed: the till's reprint permission.</summary>
    public bool CanReprint
    {
        get
        {
            UserActor? who = actor();
            return who is not null && reprint is not null
                && who.Permissions.Has(TalroVia.Application.Security.Permissions.SalesReprint);
        }
    }

    /// <summary>Reprints the open sale through the shell's gated behaviour.</summary>
    /// <param name="cancellationToken">Stops it.</param>
    public async Task ReprintAsync(CancellationToken cancellationToken = default)
    {
        SaleDetailViewModel? sale = detail;
        Func<UserActor, Guid, CancellationToken, Task<SaleReprintOutcome>>? action = reprint;
        UserActor? who = actor();
        if (sale is null || action is null || who is null)
        {
            return;
        }
        SaleReprintOutcome outcome = await action(who, sale.Uid, cancellationToken).ConfigureAwait(true);
        receiptMessage = outcome.Kind switch
        {
            SaleReprintKind.Sent => Localiser.Text(SalesHistoryStringKeys.ReprintSent,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["copy"] = Formatter.Count(outcome.CopyNumber),
                    ["receipt"] = sale.Receipt,
                    ["printer"] = outcome.PrinterName
                }),
            SaleReprintKind.NoPrinter => Localiser.Text(SalesHistoryStringKeys.ReprintNoPrinter),
            SaleReprintKind.Refused => Localiser.Text(SalesHistoryStringKeys.ReprintRefused),
            SaleReprintKind.NeedsApproval => Localiser.Text(SalesHistoryStringKeys.ReprintNeedsApproval,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["receipt"] = sale.Receipt }),
            _ => Localiser.Text(SalesHistoryStringKeys.ReprintFailed)
        };
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
    }

    /// <summary>Produces the open sale's invoice PDF through the gated invoice behaviour.</summary>
    /// <param name="cancellationToken">Stops it.</param>
    public async Task OpenInvoiceAsync(CancellationToken cancellationToken = default)
    {
        SaleDetailViewModel? sale = detail;
        Func<UserActor, Guid, CancellationToken, Task<SaleInvoiceOutcome>>? action = invoice;
        UserActor? who = actor();
        if (sale is null || action is null || who is null)
        {
            return;
        }
        SaleInvoiceOutcome outcome = await action(who, sale.Uid, cancellationToken).ConfigureAwait(true);
        // An empty PDF counts as failure even when the kind says produced, so the viewer is never
        // handed nothing.
        if (outcome.Kind == SaleInvoiceKind.Produced && outcome.Pdf is { Length: > 0 })
        {
            receiptMessage = Localiser.Text(SalesHistoryStringKeys.InvoiceOpened,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["receipt"] = sale.Receipt,
                    ["copy"] = Formatter.Count(outcome.CopyNumber)
                });
            InvoiceReady?.Invoke(this, outcome);
        }
        else
        {
            receiptMessage = outcome.Kind switch
            {
                SaleInvoiceKind.Refused => Localiser.Text(SalesHistoryStringKeys.ReprintRefused),
                SaleInvoiceKind.NeedsApproval => Localiser.Text(SalesHistoryStringKeys.ReprintNeedsApproval,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["receipt"] = sale.Receipt }),
                _ => Localiser.Text(SalesHistoryStringKeys.InvoiceFailed)
            };
        }
        Notify(nameof(ReceiptMessage));
        Notify(nameof(HasReceiptMessage));
    }

    /// <summary>The file name the shell offers, from the screen's title.</summary>
    public string ExportFileStem => Localiser.Text(SalesHistoryStringKeys.ExportTitle);

    /// <summary>Names one format the way the export bar's buttons read.</summary>
    /// <param name="format">The format named.</param>
    public string ExportFormatName(TableExportFormat format)
        => format switch
        {
            TableExportFormat.Pdf => TableChrome.ExportPdf,
            TableExportFormat.Xlsx => TableChrome.ExportExcel,
            _ => TableChrome.ExportCsv
        };

    /// <summary>The format waiting on its confirmation, for the confirm-save wiring.</summary>
    public TableExportFormat PendingExportFormat => pendingFormat;

    /// <summary>Declines the pending save.</summary>
    public void CancelExport()
    {
        pendingUnrepresentable = 0;
        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    /// <summary>
    /// Writes the sales the current filter and sort select, up to the cap, in
    /// the chosen format, as the signed-in clerk.
    /// </summary>
    /// <param name="format">The file's format.</param>
    /// <param name="save">The shell's save dialog.</param>
    /// <param name="acceptUnrepresentable">True on the confirm step once the clerk agreed to save anyway.</param>
    /// <param name="cancellationToken">Stops the walk.</param>
    public async Task ExportAsync(TableExportFormat format, Func<byte[], CancellationToken, Task<bool>> save,
        bool acceptUnrepresentable = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        UserActor? who = actor();
        if (who is null || export is null)
        {
            return;
        }
        // The list is read in batches, the whole match set up to the cap, by
        // the same gated read the page uses.
        var all = new List<SaleListRow>();
        int offset = 0;
        int total;
        do
        {
            GuardedOutcome<SaleListResult> read = await list.InvokeAsync(
                    who, BuildSearch(ExportBatch, offset), cancellationToken)
                .ConfigureAwait(true);
            if (read.Verdict != GuardVerdict.Executed)
            {
                SetExportMessage(Localiser.Text(SalesHistoryStringKeys.ExportRefused));
                return;
            }
            all.AddRange(read.Result.Page.Rows);
            total = read.Result.Page.TotalMatches;
            offset += ExportBatch;
        }
        while (offset < total && all.Count < ExportCap);
        RecordExportData data = ExportData(all);
        RecordExportOutcome outcome = await export(format, data, save, acceptUnrepresentable, cancellationToken)
            .ConfigureAwait(true);
        switch (outcome.Kind)
        {
            case RecordExportKind.Done:
                pendingUnrepresentable = 0;
                SetExportMessage(Localiser.Plural(SalesHistoryStringKeys.ExportDone, outcome.Rows,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(outcome.Rows) }));
                break;
            // The file was not written; the count is kept so the clerk can confirm, and the same
            // format reruns with acceptUnrepresentable set.
            case RecordExportKind.Unrepresentable:
                pendingUnrepresentable = outcome.UnrepresentableCharacters;
                pendingFormat = format;
                SetExportMessage(string.Empty);
                break;
            case RecordExportKind.Refused:
                SetExportMessage(Localiser.Text(SalesHistoryStringKeys.ExportRefused));
                break;
            case RecordExportKind.FileFailed:
                SetExportMessage(Localiser.Text(SalesHistoryStringKeys.ExportFileFailed));
                break;
            default:
                pendingUnrepresentable = 0;
                SetExportMessage(string.Empty);
                break;
        }
        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Bumping the version makes any read still in flight drop its result instead of touching a
        // disposed page.
        version++;
        loading?.Cancel();
        loading?.Dispose();
        typing?.Cancel();
        typing?.Dispose();
        // Handlers are detached so the picker and fields no longer call back into this page.
        Duration.Applied -= OnDurationApplied;
        TotalFrom.PropertyChanged -= OnTotalChanged;
        TotalTo.PropertyChanged -= OnTotalChanged;
    }
}
