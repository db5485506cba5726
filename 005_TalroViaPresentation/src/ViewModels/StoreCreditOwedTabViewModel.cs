using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The gift-cards &amp; store credit screen's outstanding liability tab: the customers holding
/// a store-credit balance, up to 12 to a page, read through
/// <see cref="ViewStoreCreditOwedOperation"/>. The report needs the customer balance
/// permission; without it the tab holds no rows.
/// </summary>
[EditionFeature(Feature.PaymentsBasic)]
public sealed class StoreCreditOwedTabViewModel : LocalisedViewModel
{
    public const int PageSize = 12;
    private readonly StoreCreditOwedTabServices services;
    private StoreCreditOwedReport? report;
    private int pageIndex;

    public StoreCreditOwedTabViewModel(StoreCreditOwedTabServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Localiser = services.Localiser;
        Formatter = services.Formatter;
        Resolve();
    }

    public BatchCollection<StoreCreditOwedRowViewModel> Rows { get; } = new();

    /// <summary>The table's own name.</summary>
    public string TableName { get; private set; } = string.Empty;

    public string ColumnCustomer { get; private set; } = string.Empty;

    public string ColumnPhone { get; private set; } = string.Empty;

    public string ColumnBalance { get; private set; } = string.Empty;

    public string ColumnExpiry { get; private set; } = string.Empty;

    public string ColumnExpired { get; private set; } = string.Empty;

    public string TotalLabel { get; private set; } = string.Empty;

    public string Total { get; private set; } = string.Empty;

    /// <summary>The expired part of the owed, empty when nothing has expired.</summary>
    public string TotalExpired { get; private set; } = string.Empty;

    public bool HasTotalExpired => TotalExpired.Length > 0;

    public string EmptyText { get; private set; } = string.Empty;

    public TableChromeText? TableChrome { get; private set; }

    /// <summary>How many customers owe across the whole report.</summary>
    public int Count => report?.Customers ?? 0;

    public Money? OwedInTotal => report?.OwedInTotal;

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The upper bound is at least 0, so an empty report still clamps to page 0 rather than
            // throwing; setting an out-of-range page lands on the nearest valid one and only
            // re-slices when the page actually changes.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex) return;
            pageIndex = clamped;
            Slice();
            Notify(nameof(PageIndex));
        }
    }

    /// <summary>
    /// 25 rows give 3 pages; no rows give 0, which PageIndex still treats as page 0.
    /// </summary>
    public int PageCount => (int)Math.Ceiling(TotalRows / (double)PageSize);

    public int TotalRows => report?.Rows.Count ?? 0;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>Whether the user holds the report's permission.</summary>
    public bool HoldsKey => services.Permissions.Has(Permissions.CustomerViewBalance);

    /// <summary>
    /// The tab is offered when the user holds the key and the report has loaded, and either
    /// the store-credit option is on or some credit is still owed.
    /// </summary>
    public bool IsOffered => HoldsKey && report != null && (services.IsOn() || report.OwedInTotal.ScaledUnits > 0);

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Without the permission the tab is emptied without calling the operation, and any earlier
        // report is dropped.
        if (!HoldsKey)
        {
            report = null;
            Resolve();
            return;
        }

        var actor = services.Actors.BeginActionAs();
        // The operation runs off the UI thread, and ConfigureAwait(true) brings the continuation
        // back so the report, page and bound strings are set on the UI context.
        var outcome = await Task.Run(() => services.Owed.InvokeAsync(actor, true, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        // Any verdict other than Completed clears the report, so a refused or failed read shows
        // the empty table and the tab is not offered.
        report = outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        // A fresh load always starts at the first page, since the old index may lie past the new
        // report's end; the field is set directly so no slice runs before Resolve rebuilds
        // everything.
        pageIndex = 0;
        Resolve();
    }

    /// <summary>
    /// Also runs from the constructor before any load, when the report is null and every total is
    /// empty.
    /// </summary>
    protected sealed override void Resolve()
    {
        TableName = Localiser.Text(MoneyStoreCreditStringKeys.TableName);
        ColumnCustomer = Localiser.Text(MoneyStoreCreditStringKeys.ColumnCustomer);
        ColumnPhone = Localiser.Text(MoneyStoreCreditStringKeys.ColumnPhone);
        ColumnBalance = Localiser.Text(MoneyStoreCreditStringKeys.ColumnBalance);
        ColumnExpiry = Localiser.Text(MoneyStoreCreditStringKeys.ColumnExpiry);
        ColumnExpired = Localiser.Text(MoneyStoreCreditStringKeys.ColumnExpired);
        TotalLabel = Localiser.Text(MoneyStoreCreditStringKeys.TotalLabel);
        EmptyText = Localiser.Text(MoneyStoreCreditStringKeys.Empty);
        TableChrome = TableChromeText.From(Localiser, Formatter);
        Total = report == null ? string.Empty : Formatter.AmountPlain(report.OwedInTotal);
        // The expired total stays empty at zero, which also hides it through HasTotalExpired.
        TotalExpired = report is { ExpiredInTotal.ScaledUnits: > 0 }
            ? Localiser.Text(MoneyStoreCreditStringKeys.TotalExpired, new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = Formatter.Amount(report.ExpiredInTotal),
            })
            : string.Empty;
        Slice();
    }

    private void Slice()
    {
        var rows = new System.Collections.Generic.List<StoreCreditOwedRowViewModel>();
        // A page past the end yields no rows rather than failing. With 30 rows, page 2 skips 24
        // and takes the last 6.
        var page = report?.Rows.Skip(pageIndex * PageSize).Take(PageSize) ?? Enumerable.Empty<StoreCreditOwedRow>();
        foreach (var row in page)
        {
            // A row with nothing redeemable shows a blank expiry even if a date is held; a
            // redeemable row without a date shows the no-expiry text instead.
            var expiry = row.Redeemable.ScaledUnits > 0 && row.SoonestExpiry is { } soonest
                // The expiry is an exclusive cut, so the last day the credit pays is the
                // business day of the instant just before it.
                ? Formatter.BusinessDate(services.DayOf(soonest.AddTicks(-1)))
                : row.Redeemable.ScaledUnits > 0
                    ? Localiser.Text(MoneyStoreCreditStringKeys.NoExpiry)
                    : string.Empty;
            var expired = row.Expired.ScaledUnits > 0 ? Formatter.AmountPlain(row.Expired) : string.Empty;
            rows.Add(new StoreCreditOwedRowViewModel(
                row.Name, row.Phone, Formatter.AmountPlain(row.Redeemable), expiry, expired));
        }
        // The visible rows are swapped in one replacement.
        Rows.ReplaceAll(rows);
    }
}

/// <summary>One row of the outstanding liability table.</summary>
[EditionFeature(Feature.PaymentsBasic)]
public sealed record StoreCreditOwedRowViewModel(
    string Name,
    string Phone,
    string Balance,
    string Expiry,
    string Expired);

/// <summary>
/// The collaborators the outstanding liability tab needs.
/// </summary>
[EditionFeature(Feature.PaymentsBasic)]
public sealed record StoreCreditOwedTabServices(
    ViewStoreCreditOwedOperation Owed,
    IActorSource Actors,
    IPermissionSet Permissions,
    Func<bool> IsOn,
    Func<DateTimeOffset, DateOnly> DayOf,
    ILocaliser Localiser,
    IValueFormatter Formatter);
