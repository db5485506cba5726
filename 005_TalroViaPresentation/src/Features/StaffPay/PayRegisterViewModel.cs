using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One row of the pay register, in the shape the table shows.</summary>
/// <param name="Uid">The record.</param>
/// <param name="Number">The document number.</param>
/// <param name="Person">Whose it is.</param>
/// <param name="Detail">One line of what it carries.</param>
/// <param name="When">The display date and time.</param>
/// <param name="AmountText">The amount, in the one display shape.</param>
/// <param name="IsVoided">Whether the record is voided.</param>
/// <param name="VoidedText">The mark for a voided record; empty when it stands.</param>
/// <param name="CanOpen">Whether the record opens.</param>
/// <param name="OpenName">The wording for opening the record.</param>
/// <param name="At">The moment the record was made; rows sort on it.</param>
[EditionFeature(Feature.HumanResources)]
public sealed record PayRegisterRowViewModel(System.Guid Uid, string Number, string Person,
    string Detail, string When, string AmountText, bool IsVoided, string VoidedText,
    bool CanOpen, string OpenName, System.DateTimeOffset At = default)
{
    /// <summary>True when a mark is shown.</summary>
    public bool HasVoidedText => VoidedText.Length > 0;
}

/// <summary>Reads the pay register of the past year, bounded at 100 records, and shapes it into
/// four columns — payslips, payments, advances and loans — sorted by date and paged. It changes
/// nothing it reads.</summary>
[EditionFeature(Feature.HumanResources)]
public sealed class PayRegisterViewModel : LocalisedViewModel, System.IDisposable
{
    // The four columns the picker chooses among; switching between them reshapes the same read.
    private const string Payslips = "payslips";
    private const string Payments = "payments";
    private const string Advances = "advances";
    private const string Loans = "loans";

    // The most records the read returns.
    private const int Limit = 100;

    /// <summary>The rows a page holds.</summary>
    public const int PageSize = 20;

    private readonly StaffPayPageServices services;
    private readonly PayWording wording;
    private readonly IPayPageHost host;
    private int pageIndex;
    private PayRegister? loaded;
    private bool isOpen;
    private ChipOption? selectedTab;
    private int generation;
    private bool disposed;

    // The shaping the screen owns over what the read returned — the open column, its order and the page.
    private readonly List<PayRegisterRowViewModel> allRows = [];
    private bool newestFirst = true;
    private string selectedKey = Payslips;

    /// <summary>Creates the screen from the shared services and the wording source the opener supplies.</summary>
    /// <param name="services">The shared services.</param>
    /// <param name="wording">The wording source for the running text.</param>
    /// <param name="host">The shell the screen reports to.</param>
    public PayRegisterViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(host);
        this.services = services;
        this.wording = wording;
        this.host = host;
        Resolve();
    }

    /// <summary>Wording for the page, refreshed on culture change.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The four columns the register shows, chip-shape for the tab bar, each naming its record count.</summary>
    public IReadOnlyList<ChipOption> Tabs { get; private set; } = System.Array.Empty<ChipOption>();

    /// <summary>The column the clerk has open — switching resets the page to the first of it and
    /// reshapes the same read, no re-read.</summary>
    public ChipOption? SelectedTab
    {
        get => this.selectedTab;
        set
        {
            // Null or the chip already open is ignored, so refreshing the tabs or clicking the
            // open chip again does not reset the page.
            if (value is null || value.Key == selectedKey) return;
            selectedKey = value.Key;
            selectedTab = value;
            Notify();
            Fill();
        }
    }

    /// <summary>The rows the current page holds, in the current date order.</summary>
    public BatchCollection<PayRegisterRowViewModel> Rows { get; } = new();

    /// <summary>Wording for the table's chrome.</summary>
    public TableChromeText TableChrome { get; private set; } = default!;

    /// <summary>The wording of the notice stating the read's bound.</summary>
    public string LimitText { get; private set; } = string.Empty;

    /// <summary>The page in the shape the pager asks: zero-based, clamped to the run.</summary>
    public int CurrentPage
    {
        get => pageIndex;
        set
        {
            // Clamped to the last page; with no rows PageCount is 1, so the only page is 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex) return;

            pageIndex = clamped;
            Slice();
        }
    }

    /// <summary>The pages the current column makes at the page size the screen shows.</summary>
    public int PageCount => Math.Max(1, (allRows.Count + PageSize - 1) / PageSize);

    /// <summary>Every row the column holds, across every page.</summary>
    public int TotalRows => allRows.Count;

    /// <summary>Whether a reading was loaded for this visit — until it has been, the screen shows
    /// nothing at all, not an empty state that promises a read that has not happened.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Whether the open column holds nothing once a reading was loaded.</summary>
    public bool IsEmpty => isOpen && loaded is not null && allRows.Count == 0;

    /// <summary>Reads the register of the past year, bounded at the limit, and fills the columns.
    /// Reopening re-reads, so a record made since is there the moment the screen opens.</summary>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // Each read takes a new generation, so only the latest read, with no close or dispose
        // since it began, may land; an older read that finishes later is dropped.
        int mine = ++this.generation;

        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            DateOnly today = services.Today();
            // The window runs from 365 days before today through today; Limit caps the records the
            // read returns, so older ones in the window can be left out.
            PayRegisterQuery query = new(null, today.AddDays(-365), today, Limit);

            GuardedOutcome<PayView<PayRegister>> outcome = await Task.Run(
                    () => services.ReadRegister.InvokeAsync(actor, query, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(true);

            // The await may finish after Close, Dispose or a newer OpenAsync; all of them bump the
            // generation, so this read's result is dropped instead of overwriting newer state.
            if (this.disposed || mine != this.generation)
            {
                return;
            }

            // A refusal of the guarded call takes precedence over a refusal in the view's own
            // verdict; only when neither refuses and a register came back does the screen fill.
            string? refusal = wording.Refusal(outcome)
                ?? (outcome.Result is { } view ? wording.Refusal(view.Verdict) : null);

            if (refusal is not null || outcome.Result?.Value is not { } register)
            {
                host.Failure(refusal ?? services.Localiser.Text(StaffPayStringKeys.PageFailed));
                return;
            }

            // Each fresh read starts newest first, and the header is told so it does not keep
            // showing an earlier ascending sort.
            newestFirst = true;
            Notify(nameof(DateSortDirection));
            loaded = register;
            // Resolve must run after loaded is set, because it rebuilds the tabs and their counts
            // from the register and refills the rows.
            Resolve();
            // The register is marked open only once the rows are in place, so IsOpen never shows a
            // screen whose rows belong to an earlier read.
            isOpen = true;
            Refresh();
            host.SurfaceChanged();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure from a superseded or disposed read stays silent; only the current read
            // reports to the host.
            if (!this.disposed && mine == this.generation)
            {
                host.Failure(services.Localiser.Text(StaffPayStringKeys.PageFailed));
            }
        }
    }

    /// <summary>Closes the register and tells the shell the surface changed; a read still in
    /// flight no longer lands.</summary>
    public void Close()
    {
        // Closing twice only notifies once.
        if (!isOpen) return;

        // The generation is bumped so a read still in flight cannot reopen the screen after it
        // closes.
        generation++;
        isOpen = false;
        Refresh();
        host.SurfaceChanged();
    }

    /// <summary>Opens the slip the clerk chose.</summary>
    public void OpenRow(PayRegisterRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.CanOpen) host.OpenPayslip(row.Uid);
    }

    /// <summary>Stops a read still in flight from landing on the disposed screen.</summary>
    public void Dispose()
    {
        // Dispose also bumps the generation, so even a read that finished on a stale path is
        // dropped.
        disposed = true;
        generation++;
    }

    /// <summary>Resolves wording and the tabs, then rebuilds the rows in the current culture.</summary>
    protected override void Resolve()
    {
        Words = wording.Words();
        TableChrome = TableChromeText.From(services.Localiser, services.Formatter);
        LimitText = wording.Text(StaffPayStringKeys.RegLimit, ("count", services.Formatter.Count(Limit)));

        if (loaded is { } register)
        {
            Tabs = [
                new ChipOption(Payslips, Words["reg_tab_payslips"],
                    services.Formatter.Count(register.Payslips.Count), StatTone.Neutral),
                new ChipOption(Payments, Words["reg_tab_payments"],
                    services.Formatter.Count(register.Payments.Count), StatTone.Neutral),
                new ChipOption(Advances, Words["reg_tab_advances"],
                    services.Formatter.Count(register.Advances.Count), StatTone.Neutral),
                new ChipOption(Loans, Words["reg_tab_loans"],
                    services.Formatter.Count(register.Loans.Count), StatTone.Neutral),
            ];
            // Tabs are rebuilt on every culture change, so the selected chip is looked up again by
            // key to keep pointing at an instance in the new list; First holds because selectedKey
            // is always one of the four keys.
            selectedTab = Tabs.First(tab => tab.Key == selectedKey);
        }

        Fill();
    }

    /// <summary>Lays the opened column's records out for the screen in one dated shape whatever
    /// the kind, sorted by date; reads the column's own collection off the loaded register.</summary>
    private void Fill()
    {
        // Fill always rebuilds the column from the loaded register, so it serves a tab switch, a
        // sort change and a culture change alike.
        allRows.Clear();

        // Before any read, the rows are still emptied so the pager and IsEmpty reflect nothing
        // loaded.
        if (loaded is not { } register)
        {
            Slice();
            return;
        }

        switch (selectedKey)
        {
            case Payments:
                foreach (StaffPaymentRecord record in register.Payments)
                {
                    allRows.Add(new PayRegisterRowViewModel(
                        record.Uid, record.DocumentNumber, record.StaffName,
                        record.PayslipNumber.Length > 0
                            ? wording.Text(StaffPayStringKeys.RegPaymentDetail,
                                ("account", record.AccountName),
                                ("payslip", record.PayslipNumber))
                            : wording.Text(StaffPayStringKeys.RegPaymentNoSlip,
                                ("account", record.AccountName)),
                        services.Formatter.DateAndTime(record.MadeAt), wording.Money(record.Amount),
                        IsVoided: false, string.Empty, CanOpen: false, string.Empty, record.MadeAt));
                }

                break;

            case Advances:
                foreach (StaffAdvanceRecord record in register.Advances)
                {
                    allRows.Add(new PayRegisterRowViewModel(
                        record.Uid, record.DocumentNumber, record.StaffName,
                        record.Note.Length > 0
                            ? wording.Text(StaffPayStringKeys.RegAdvanceDetail,
                                ("account", record.AccountName),
                                ("note", record.Note))
                            : wording.Text(StaffPayStringKeys.RegAdvanceNoNote,
                                ("account", record.AccountName)),
                        services.Formatter.DateAndTime(record.MadeAt), wording.Money(record.Amount),
                        IsVoided: false, string.Empty, CanOpen: false, string.Empty, record.MadeAt));
                }

                break;

            case Loans:
                foreach (StaffLoanRecord record in register.Loans)
                {
                    allRows.Add(new PayRegisterRowViewModel(
                        record.Uid, record.DocumentNumber, record.StaffName,
                        record.Instalment.ScaledUnits > 0
                            ? wording.Text(StaffPayStringKeys.RegLoanDetail,
                                ("instalment", wording.Money(record.Instalment)),
                                ("account", record.AccountName))
                            : wording.Text(StaffPayStringKeys.RegLoanNoInstalment,
                                ("account", record.AccountName)),
                        services.Formatter.DateAndTime(record.MadeAt), wording.Money(record.Amount),
                        IsVoided: false, string.Empty, CanOpen: false, string.Empty, record.MadeAt));
                }

                break;

            // Payslips is the default column, and it is the only kind that can be opened or carry
            // a void mark.
            default:
                foreach (PayslipRecord record in register.Payslips)
                {
                    allRows.Add(new PayRegisterRowViewModel(
                        record.Uid, record.DocumentNumber, record.StaffName,
                        wording.Text(StaffPayStringKeys.RegPayslipDetail,
                            ("range", wording.Range(record.From, record.To)),
                            ("paid", wording.Money(record.Paid))),
                        services.Formatter.DateAndTime(record.MadeAt), wording.Money(record.Net),
                        !record.Stands,
                        record.Stands ? string.Empty : Words["reg_voided"],
                        CanOpen: true, wording.Text(StaffPayStringKeys.RegOpen,
                            ("number", record.DocumentNumber)), record.MadeAt));
                }

                break;
        }

        // The sort is materialised before allRows is cleared, because the ordering reads from
        // allRows lazily.
        PayRegisterRowViewModel[] ordered = (newestFirst
            ? allRows.OrderByDescending(row => row.At)
            : allRows.OrderBy(row => row.At)).ToArray();

        allRows.Clear();
        allRows.AddRange(ordered);

        // Any reshaping returns to the first page, so a page index from the old shaping never
        // points past the new run.
        pageIndex = 0;
        Slice();
    }

    /// <summary>The direction of the open table's date sort, named so the column header shows it
    /// without guessing it.</summary>
    public ListSortDirection DateSortDirection =>
        newestFirst ? ListSortDirection.Descending : ListSortDirection.Ascending;

    /// <summary>Reorders the open column's rows by their moment without reading again.</summary>
    /// <param name="direction">The asked-for direction.</param>
    public void SortByDate(ListSortDirection direction)
    {
        bool wanted = direction == ListSortDirection.Descending;
        // Asking for the current direction does nothing, so the page does not reset.
        if (wanted == newestFirst) return;

        newestFirst = wanted;
        Notify(nameof(DateSortDirection));
        Fill();
    }

    /// <summary>Takes the open page's slice of the column's full shaping into the collection — the
    /// one place the page changes, after the records change and when the clerk pages.</summary>
    private void Slice()
    {
        // With pageIndex 2 and 20 rows a page this shows rows 40–59, or fewer on the last page.
        Rows.ReplaceAll(allRows.Skip(pageIndex * PageSize).Take(PageSize));

        Notify(nameof(CurrentPage));
        Notify(nameof(PageCount));
        Notify(nameof(TotalRows));
        Notify(nameof(IsEmpty));
    }
}
