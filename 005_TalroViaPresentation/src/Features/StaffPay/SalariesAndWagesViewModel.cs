using System.Collections.Generic;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Everything the salaries and wages book needs from the outside world.</summary>
/// <param name="Read">Reads the book.</param>
/// <param name="Actors">Who the read is done as.</param>
/// <param name="Localiser">Turns the keys the screen asks for into words.</param>
/// <param name="Formatter">Cuts the date and the time, and prints the amount.</param>
/// <param name="CanOpen">Whether the host lets a document row open the screen it points at.</param>
/// <param name="Open">Navigates the host to the screen a document row opens.</param>
[EditionFeature(Feature.StaffMoney)]
public sealed record SalariesAndWagesServices(
    ViewSalariesAndWagesOperation Read,
    IActorSource Actors,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Func<NavigationDestination, bool> CanOpen,
    Action<NavigationDestination> Open)
{
    /// <summary>Opens one payslip's own screen; absent when the host has none, so its rows open the document screen instead.</summary>
    public PayslipRoute? PayslipRoute { get; init; }
}

/// <summary>One wage row, ready to print.</summary>
/// <param name="When">Date and time.</param>
/// <param name="What">What the row is, and the name behind it when it has one.</param>
/// <param name="Detail">The period of a recorded pay, empty otherwise.</param>
/// <param name="Document">The cashier's document number a row opens, empty otherwise.</param>
/// <param name="By">The cashier or accountant who struck it.</param>
/// <param name="Amount">The figure, unsigned; the row's own wording says wages went, so a minus would print the same thing twice.</param>
/// <param name="IsFlagged">Whether this row is a salary row, which flags the book.</param>
/// <param name="Flag">The wording that stands beside it, in words rather than colour alone; empty when the row is not flagged.</param>
/// <param name="IsNegative">Whether the row's amount is negative.</param>
/// <param name="Target">The screen the document row opens.</param>
/// <param name="DocumentOpens">Whether the document cell opens that screen.</param>
/// <param name="PayslipUid">The payslip the row hangs off; empty when there is none.</param>
[EditionFeature(Feature.StaffMoney)]
public sealed record SalariesRowViewModel(
    string When,
    string What,
    string Detail,
    string Document,
    string By,
    string Amount,
    bool IsFlagged,
    string Flag,
    bool IsNegative,
    NavigationDestination Target,
    bool DocumentOpens,
    Guid PayslipUid = default)
{
    /// <summary>Whether the line under the title carries anything.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>The document cell's inverse, so the page's columns are not restated where once was enough.</summary>
    public bool DocumentIsPlain => !DocumentOpens;
}

/// <summary>Confirmed wages and recorded salaries, the middle figure of money paid out.</summary>
/// <remarks>
/// A fixed page size of 10 rows: <see cref="PageSize"/> is the single source for the count every caller uses; after <see cref="Dispose"/> a read still in flight leaves the screen as it is.
/// </remarks>
[EditionFeature(Feature.StaffMoney)]
public sealed partial class SalariesAndWagesViewModel : LocalisedViewModel, IDisposable
{
    #region Constants

    /// <summary>How many rows a page shows. Constant, so no saved value can scroll away what was never shown.</summary>
    public const int PageSize = 10;

    #endregion

    #region Fields

    /// <summary>Everything the screen needs from the outside world.</summary>
    private readonly SalariesAndWagesServices services;

    /// <summary>The range the book is being read over.</summary>
    private readonly ReportRange range;

    /// <summary>Leaves the screen.</summary>
    private readonly Action close;

    /// <summary>The book the last read settled on; null when it was refused or did not settle.</summary>
    private SalariesAndWages? read;

    /// <summary>Which page the screen shows, from zero; guarded by <see cref="CurrentPage"/>, which keeps it inside the pages there are.</summary>
    private int pageIndex;

    /// <summary>The wording the screen shows in place of its rows when the read did not settle.</summary>
    private string failure = string.Empty;

    /// <summary>The read that should still be waited for; a fresh one replaces it, so a read the screen has stopped being glad of does not print over the one it wants instead.</summary>
    private int generation;

    /// <summary>Whether <see cref="Dispose"/> has run.</summary>
    private bool disposed;

    /// <summary>Every row the read found, the same for every page: a page is a count of these, not a second read.</summary>
    private IReadOnlyList<SalariesRowViewModel> allRows = [];

    #endregion

    #region Bindable Members

    /// <summary>Title above the ledger.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>Wording for the back action.</summary>
    public string BackText { get; private set; } = string.Empty;

    /// <summary>The rule between back and heading.</summary>
    public string Separator { get; private set; } = string.Empty;

    /// <summary>The span the book covers, as shown.</summary>
    public string RangeText { get; private set; } = string.Empty;

    /// <summary>Wages paid and salaries on file, side by side.</summary>
    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    /// <summary>Whether the tiles row carries anything.</summary>
    public bool HasTiles => Tiles.Count > 0;

    /// <summary>This page's source.</summary>
    public BatchCollection<SalariesRowViewModel> Rows { get; } = [];

    /// <summary>Wording for the table's name.</summary>
    public string TableName { get; private set; } = string.Empty;

    /// <summary>Wording for the When column.</summary>
    public string ColumnWhen { get; private set; } = string.Empty;

    /// <summary>Wording for the What column.</summary>
    public string ColumnWhat { get; private set; } = string.Empty;

    /// <summary>Wording for the Document column.</summary>
    public string ColumnDocument { get; private set; } = string.Empty;

    /// <summary>Wording for the By column.</summary>
    public string ColumnBy { get; private set; } = string.Empty;

    /// <summary>Wording for the Amount column.</summary>
    public string ColumnAmount { get; private set; } = string.Empty;

    /// <summary>Wording under an empty ledger.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>The table's column and footer wording; see <see cref="TableChromeText"/>.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>Wording for the total row.</summary>
    public string TotalLabel { get; private set; } = string.Empty;

    /// <summary>The sum of every row in the span, every page; shown only when a read existed to sum.</summary>
    public string Total { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="Total"/> has a sum behind it; a refused or not-yet-settled read prints a dash rather than a zero that was never a figure.</summary>
    public bool HasTotal => read is not null;

    /// <summary>Which page is showing, from zero; setting it clamps to the pages that exist and repaints, so a page that no longer exists is not left showing.</summary>
    public int CurrentPage
    {
        get => pageIndex;
        set
        {
            // The page count is worked out from the rows now held. With 23 rows there are 3 pages,
            // so a request for page 5 becomes page 2 and a request for -1 becomes page 0. With no
            // rows, PageCount is 1 and every request becomes page 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // Setting the page that is already showing neither repaints nor raises a change.
            if (clamped == pageIndex)
            {
                return;
            }

            pageIndex = clamped;
            // The rows are replaced before the page number is announced, so anything reacting to
            // CurrentPage already sees that page's rows.
            Slice();
            Notify(nameof(CurrentPage));
        }
    }

    /// <summary>How many pages the rows fill, never fewer than one.</summary>
    public int PageCount => Math.Max(1, (allRows.Count + PageSize - 1) / PageSize);

    /// <summary>How many rows the read found, the page controls' <c>TotalRows</c>.</summary>
    public int TotalRows => allRows.Count;

    /// <summary>Wording for the first notice under the ledger.</summary>
    public string TwiceNotice { get; private set; } = string.Empty;

    /// <summary>Wording for the notice under the ledger about wages against achievements.</summary>
    public string BasisNotice { get; private set; } = string.Empty;

    /// <summary>Wording for the notice under the ledger when the total row folds in more rows than are shown.</summary>
    public string MoreNotice { get; private set; } = string.Empty;

    /// <summary>Whether the twice notice carries anything, so the host can collapse its space when it would say nothing.</summary>
    public bool HasTwiceNotice => TwiceNotice.Length > 0;

    /// <summary>Whether the basis notice carries anything, so the host can collapse its space when it would say nothing.</summary>
    public bool HasBasisNotice => BasisNotice.Length > 0;

    /// <summary>Whether the more notice carries anything, so the host can collapse its space when there is nothing else to say.</summary>
    public bool HasMoreNotice => MoreNotice.Length > 0;

    /// <summary>Why the read did not settle, shown in place of the ledger.</summary>
    public string Failure => failure;

    /// <summary>Whether the screen is carrying a reason rather than a ledger.</summary>
    public bool HasFailure => failure.Length > 0;

    #endregion

    /// <summary>Builds the screen.</summary>
    /// <param name="services">Everything the screen needs from the outside world.</param>
    /// <param name="range">The span the read is over, carried so navigation does not have to rebuild it.</param>
    /// <param name="close">Leaves the screen.</param>
    public SalariesAndWagesViewModel(SalariesAndWagesServices services, ReportRange range, Action close)
    {
        // Both dependencies are checked before any field is set, so a screen is never built
        // half-wired.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(close);

        this.services = services;
        this.range = range;
        this.close = close;
        // The wording is resolved here, before any read. Until LoadAsync settles, the screen has
        // wording but no rows and no total.
        Resolve();
    }

    #region Methods

    /// <summary>Reads the book and, once it settles, shows its page.</summary>
    /// <param name="cancellationToken">Stops a read the screen has left behind.</param>
    /// <returns>A task that completes when the ledger has been settled.</returns>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each call takes a new number, so a read that finishes after a newer one has started can
        // recognise it has been superseded and drop its result.
        int mine = ++generation;
        // The actor is taken here on the calling thread, before the read moves to the pool, so the
        // read is done as whoever started it.
        UserActor actor = services.Actors.BeginActionAs();
        // The read runs on the pool, and ConfigureAwait(true) brings the rest of this method back
        // to the caller's context, where the bindable state below is written.
        GuardedOutcome<PayView<SalariesAndWages>> settled =
            await Task.Run(() => services.Read.InvokeAsync(actor, new SalariesAndWagesRequest(range), cancellationToken),
                cancellationToken).ConfigureAwait(true);
        // A screen that has been disposed, or a read that a later call has replaced, leaves every
        // field as it is, so an older result never paints over a newer one.
        if (disposed || mine != generation)
        {
            return;
        }

        // A book is kept only when the guard completed and the read itself reports Read with a
        // value. Any other outcome leaves read null, which also makes HasTotal false.
        read = settled.Verdict == GuardVerdict.Executed && settled.Result is { Verdict: PayReadVerdict.Read, Value: { } pay }
            ? pay
            : null;
        // A policy refusal gets its own wording. Every other unsettled outcome, including a guard
        // that did not complete, falls to the general refused wording. A settled read clears the
        // failure, so HasFailure is false.
        failure = read is null
            ? (settled.Verdict == GuardVerdict.Executed && settled.Result is { Verdict: PayReadVerdict.NotCoordinator }
                ? services.Localiser.Text(StaffMoneyStringKeys.SalariesClient)
                : services.Localiser.Text(StaffMoneyStringKeys.SalariesRefused))
            : string.Empty;
        // The field is reset directly rather than through CurrentPage, because the new read may
        // have fewer pages and the setter's clamp and early return are measured against the rows
        // that are still held.
        pageIndex = 0;
        Refresh();
    }

    /// <summary>Leaves the screen.</summary>
    public void Back() => close();

    /// <summary>Opens the screen a document row points at.</summary>
    /// <param name="row">The row whose cell was clicked.</param>
    /// <remarks>
    /// A row that hangs off a payslip opens that payslip's own screen when the host has one and allows it; every other row opens the document screen it points at.
    /// </remarks>
    public void OpenDocument(SalariesRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row whose document cell does not open, because it has no document number or the host
        // refused its target, does nothing when clicked.
        if (!row.DocumentOpens)
        {
            return;
        }

        // A row tied to a payslip opens that payslip's own screen only when the host supplied a
        // route and that route allows it. Otherwise the row falls through to its document screen
        // below.
        if (row.PayslipUid != Guid.Empty &&
            services.PayslipRoute is { } route &&
            route.CanOpen())
        {
            route.Open(row.PayslipUid);
            return;
        }

        services.Open?.Invoke(row.Target);
    }

    /// <summary>Keeps a read still in flight from painting over the screen.</summary>
    public void Dispose() => disposed = true;

    #region Private Methods

    /// <summary>Strings one wage row has to ask the localiser for.</summary>
    /// <param name="row">The row the machine read and decided to show.</param>
    /// <param name="format">Cuts the row's date and time.</param>
    /// <param name="localiser">Turns the keys into words.</param>
    /// <returns>The shown row.</returns>
    /// <summary>Words the screen, and lays the book the last read settled on out as tiles, rows, the total and the notices under it.</summary>
    protected override void Resolve()
    {
        ILocaliser localiser = services.Localiser;
        IValueFormatter format = services.Formatter;

        Title = localiser.Text(StaffMoneyStringKeys.SalariesTitle);
        BackText = localiser.Text(StaffMoneyStringKeys.SalariesBack);
        Separator = localiser.Text(StaffMoneyStringKeys.SalariesSeparator);
        string period = StaffMoneyWording.Period(localiser, format, range.From, range.To);
        RangeText = localiser.Text(StaffMoneyStringKeys.SalariesRange, new Dictionary<string, string> { ["range"] = period });
        TableName = localiser.Text(StaffMoneyStringKeys.SalariesTableName);
        ColumnWhen = localiser.Text(StaffMoneyStringKeys.SalariesColWhen);
        ColumnWhat = localiser.Text(StaffMoneyStringKeys.SalariesColWhat);
        ColumnDocument = localiser.Text(StaffMoneyStringKeys.SalariesColDocument);
        ColumnBy = localiser.Text(StaffMoneyStringKeys.SalariesColBy);
        ColumnAmount = localiser.Text(StaffMoneyStringKeys.SalariesColAmount);
        EmptyText = localiser.Text(StaffMoneyStringKeys.SalariesEmpty);
        TableChrome = TableChromeText.From(localiser, format);
        TotalLabel = localiser.Text(StaffMoneyStringKeys.SalariesTotal);

        // Without a settled book there is nothing to lay out: no tiles, rows, total or notices.
        if (read is not { } book)
        {
            Tiles = [];
            allRows = [];
            Total = string.Empty;
            TwiceNotice = string.Empty;
            BasisNotice = string.Empty;
            MoreNotice = string.Empty;
            Slice();
            return;
        }

        List<SummaryTileItem> tiles =
        [
            new("total", localiser.Text(StaffMoneyStringKeys.SalariesTileTotal), format.AmountPlain(book.Total),
                localiser.Text(StaffMoneyStringKeys.SalariesTileTotalLine)),
            new("payslips", localiser.Text(StaffMoneyStringKeys.SalariesTilePayslips), format.Count(book.Payslips),
                localiser.Text(StaffMoneyStringKeys.SalariesTilePayslipsLine,
                    new Dictionary<string, string> { ["amount"] = format.AmountPlain(book.FromPayslips) })),
        ];
        // Pay earned but not yet on a payslip is shown only when the read could work it out.
        if (book.NotOnPayslipYet is { } notYet)
        {
            tiles.Add(new("not_yet", localiser.Text(StaffMoneyStringKeys.SalariesTileNotYet), format.AmountPlain(notYet),
                localiser.Text(StaffMoneyStringKeys.SalariesTileNotYetLine)));
        }

        Tiles = tiles;
        allRows = [.. book.Rows.Select(row => RowOf(row, format, localiser))];
        Total = format.AmountPlain(book.Total);
        // Salaries typed by hand stand beside the payslips' wages, so the book says the two are added.
        TwiceNotice = book.HasHandTyped ? localiser.Text(StaffMoneyStringKeys.SalariesNoticeTwice) : string.Empty;
        BasisNotice = book.AdvancesHeld is { } held && !held.IsZero
            ? localiser.Text(StaffMoneyStringKeys.SalariesNoticeBasis, new Dictionary<string, string> { ["amount"] = format.AmountPlain(held) })
            : localiser.Text(StaffMoneyStringKeys.SalariesNoticeBasisNoAdvance);
        MoreNotice = book.Truncated ? localiser.Text(StaffMoneyStringKeys.SalariesMore) : string.Empty;
        // The page asked for may no longer exist after a new read or a change of words.
        pageIndex = Math.Clamp(pageIndex, 0, Math.Max(0, PageCount - 1));
        Slice();
    }

    private SalariesRowViewModel RowOf(WageRow row, IValueFormatter format, ILocaliser localiser)
    {
        // The date and time come from the formatter, and the invariant join only controls the
        // single space between them.
        string when = FormattableString.Invariant($"{format.DateOf(row.At)} {format.TimeOf(row.At)}");
        // The row's name is given under both "name" and "note", so a localised template may use
        // either placeholder.
        Dictionary<string, string> values = new() { ["name"] = row.Name, ["note"] = row.Name };

        // Salary rows open the accounts screen and every other kind opens the sales screen. This
        // target is also what CanOpen is asked about.
        NavigationDestination target = row.Kind == WageRowKind.Payslip
            ? NavigationDestination.MoneyAccounts
            : NavigationDestination.SalesHistory;

        (string what, string detail) = row.Kind switch
        {
            WageRowKind.Payslip => (
                localiser.Text(StaffMoneyStringKeys.SalariesRowPayslip, values),
                row.From is { } from && row.To is { } to ? StaffMoneyWording.Period(localiser, format, from, to) : string.Empty),
            WageRowKind.PayslipVoid => (
                localiser.Text(StaffMoneyStringKeys.SalariesRowVoid, values),
                row.From is { } vFrom && row.To is { } vTo ? StaffMoneyWording.Period(localiser, format, vFrom, vTo) : string.Empty),
            _ => (
                row.Name.Length > 0
                    ? localiser.Text(StaffMoneyStringKeys.SalariesRowHand, values)
                    : localiser.Text(StaffMoneyStringKeys.SalariesRowHandPlain),
                localiser.Text(StaffMoneyStringKeys.SalariesRowHandWhere)),
        };

        // DocumentOpens needs both the host's consent for the target and a non-empty document
        // number. A missing CanOpen counts as no consent. The amount is printed unsigned, and its
        // sign is carried separately in IsNegative.
        return new(
            When: when,
            What: what,
            Detail: detail,
            Document: row.DocumentNumber,
            By: row.ByName,
            Amount: format.AmountPlain(row.Amount),
            IsFlagged: row.Kind == WageRowKind.Payslip,
            Flag: row.Kind == WageRowKind.Payslip ? localiser.Text(StaffMoneyStringKeys.SalariesFlag) : string.Empty,
            IsNegative: row.Amount.IsNegative,
            Target: target,
            DocumentOpens: (services.CanOpen?.Invoke(target) ?? false) && row.DocumentNumber.Length > 0,
            PayslipUid: row.PayslipUid);
    }

    /// <summary>Fills <see cref="Rows"/> with the current page's rows from <see cref="allRows"/>.</summary>
    private void Slice() => Rows.ReplaceAll(allRows.Skip(pageIndex * PageSize).Take(PageSize));

    #endregion

    #endregion
}
