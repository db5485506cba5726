/*
 * Reads the staff-owed report for a user holding the pay-view permission and keeps it in one
 * field. It turns that report into localised headers, summary tiles, a tie-out sentence and one
 * page of row view models. LoadAsync replaces the report and returns to the first page before
 * calling Resolve. Resolve rebuilds every piece of text and then calls Slice, while a page change
 * only re-slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The money-owed screen's staff tab: what each staff member is owed in wages and holds in
/// advances and loans, up to 12 to a page, with the totals and whether they tie out to the
/// ledger, read through <see cref="ViewStaffOwedOperation"/>. Without the pay-view permission
/// the tab holds no rows and is not offered.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class StaffOwedTabViewModel : LocalisedViewModel
{
    /// <summary>
    /// Sets the page count: 25 rows give Ceiling(25 / 12.0) = 3 pages, and no rows give 0 pages.
    /// </summary>
    public const int PageSize = 12;
    private readonly StaffOwedTabServices services;
    /// <summary>
    /// Null until a successful read, and again after a refused or failed one; ShowTiles, IsOffered
    /// and both tie-out flags all test it.
    /// </summary>
    private StaffOwed? owed;
    private int pageIndex;

    public StaffOwedTabViewModel(StaffOwedTabServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // Run at construction so the headers and empty text exist before any load, with no tiles
        // and an empty tie-out line.
        Resolve();
    }

    public BatchCollection<StaffOwedRowViewModel> Rows { get; } = new();

    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    public bool ShowTiles => owed is not null;

    public TableChromeText? TableChrome { get; private set; }

    public string TableLabel { get; private set; } = string.Empty;

    public string StaffHeader { get; private set; } = string.Empty;

    public string OwedHeader { get; private set; } = string.Empty;

    public string AdvanceHeader { get; private set; } = string.Empty;

    public string LoanHeader { get; private set; } = string.Empty;

    public string EmptyText { get; private set; } = string.Empty;

    public string ApartNoteText { get; private set; } = string.Empty;

    public string TieOutText { get; private set; } = string.Empty;

    /// <summary>
    /// When no report is held, both this and TieOutDiffers are false, so neither tie-out state
    /// shows.
    /// </summary>
    public bool TieOutAgrees => owed is { Ties: true };

    public bool TieOutDiffers => owed is { Ties: false };

    /// <summary>How many staff members the report lists.</summary>
    public int Count => owed?.Rows.Count ?? 0;

    /// <summary>Offered to a user who may see pay, once the report has loaded.</summary>
    public bool IsOffered => HoldsKey && owed is not null;

    public bool HoldsKey => services.Permissions.Has(Permissions.PayView);

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Keeps the index on an existing page: with 3 pages, 7 becomes 2; with no rows,
            // PageCount - 1 is -1, so Math.Max holds the index at 0.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // An unchanged index skips the re-slice and the change notice.
            if (clamped == pageIndex) return;
            pageIndex = clamped;
            Slice();
            Notify(nameof(PageIndex));
        }
    }

    public int PageCount => (int)Math.Ceiling(TotalRows / (double)PageSize);

    public int TotalRows => owed?.Rows.Count ?? 0;

    /// <summary>Reads the report again; a refused or failed read empties the tab.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Without the permission, any earlier report is dropped and nothing is read.
        if (!HoldsKey)
        {
            owed = null;
            Resolve();
            return;
        }

        var actor = services.Actors.BeginActionAs();
        // Task.Run starts the read away from the calling thread. ConfigureAwait(true) resumes on
        // the captured context, so the fields and notices that follow are set there.
        var outcome = await Task.Run(() => services.Owed.InvokeAsync(actor, new StaffOwedRequest(), cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        // Only an executed guard whose result reads as Read yields a report; any other outcome
        // empties the tab.
        owed = outcome.Verdict == GuardVerdict.Executed && outcome.Result is { Verdict: PayReadVerdict.Read } view
            ? view.Value
            : null;
        // Assigned directly rather than through PageIndex, because the setter would clamp against
        // the new report and slice before Resolve runs; Resolve then shows page 0.
        pageIndex = 0;
        Resolve();
        // An empty name tells bindings that every property may have changed.
        Notify(string.Empty);
    }

    protected sealed override void Resolve()
    {
        var localiser = services.Localiser;
        var formatter = services.Formatter;
        TableLabel = localiser.Text(StaffMoneyStringKeys.OwedTableName);
        StaffHeader = localiser.Text(StaffMoneyStringKeys.OwedColPerson);
        OwedHeader = localiser.Text(StaffMoneyStringKeys.OwedColOwed);
        AdvanceHeader = localiser.Text(StaffMoneyStringKeys.OwedColAdvance);
        LoanHeader = localiser.Text(StaffMoneyStringKeys.OwedColLoan);
        EmptyText = localiser.Text(StaffMoneyStringKeys.OwedEmpty);
        ApartNoteText = localiser.Text(StaffMoneyStringKeys.OwedNoteApart);
        TableChrome = TableChromeText.From(localiser, formatter);
        if (owed is { } report)
        {
            Tiles =
            [
                new SummaryTileItem("owed", localiser.Text(StaffMoneyStringKeys.OwedLineOwed), formatter.AmountPlain(report.Owed), string.Empty),
                new SummaryTileItem("advances", localiser.Text(StaffMoneyStringKeys.OwedLineAdvances), formatter.AmountPlain(report.Advances), string.Empty, StatTone.Warn),
                new SummaryTileItem("loans", localiser.Text(StaffMoneyStringKeys.OwedLineLoans), formatter.AmountPlain(report.Loans), string.Empty, StatTone.Warn),
                new SummaryTileItem("people", localiser.Text(StaffMoneyStringKeys.OwedLinePeople), formatter.Count(report.Rows.Count), string.Empty),
            ];
            // The placeholders are filled with the ledger's figures, not the report's totals, so
            // the sentence shows what the report is checked against.
            TieOutText = localiser.Text(report.Ties ? StaffMoneyStringKeys.OwedTieAgrees : StaffMoneyStringKeys.OwedTieDiffers,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["owed"] = formatter.Amount(report.LedgerOwed),
                    ["advances"] = formatter.Amount(report.LedgerAdvances),
                    ["loans"] = formatter.Amount(report.LedgerLoans),
                });
        }
        else
        {
            Tiles = [];
            TieOutText = string.Empty;
        }

        // Sliced last so the rows are reformatted with the current formatter after a language
        // change.
        Slice();
    }

    private void Slice()
    {
        var formatter = services.Formatter;
        // Page 2 of 25 rows skips 24 and takes the last 1; with no report the page is empty.
        var page = owed?.Rows.Skip(pageIndex * PageSize).Take(PageSize) ?? Enumerable.Empty<StaffOwedRow>();
        Rows.ReplaceAll([.. page.Select(row => new StaffOwedRowViewModel(row.StaffUid, row.Name,
            formatter.AmountPlain(row.Owed), formatter.AmountPlain(row.Advance), formatter.AmountPlain(row.Loan)))]);
    }
}

/// <summary>One staff member's line of the staff owed table.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffOwedRowViewModel(Guid StaffUid, string StaffName, string Owed, string Advance, string Loan);

/// <summary>The collaborators the staff owed tab needs.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffOwedTabServices(
    ViewStaffOwedOperation Owed,
    IActorSource Actors,
    IPermissionSet Permissions,
    ILocaliser Localiser,
    IValueFormatter Formatter);
