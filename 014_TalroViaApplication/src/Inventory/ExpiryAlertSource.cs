/*
 * Feeds the expiry banner by running the guarded expiry-list operation for the given actor, sorted
 * by expiry with the configured filter, and turning the returned page into alert items. A verdict
 * other than Executed, or a missing result page, yields null rather than an empty read.
 */
using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>A few soonest non-expired lots for the Desktop banner, through the ordinary guarded read.</summary>
[EditionFeature(Feature.Pharmacy)]
public sealed class ExpiryAlertSource : IAlertSource
{
    /// <summary>The banner's first-few count, which is also the guard request's page size.</summary>
    private const int Named = 5;

    private readonly ViewExpiryListOperation list;
    private readonly ExpiryListFilter filter;

    public ExpiryAlertSource(AlertDefinition definition, ViewExpiryListOperation list, ExpiryListFilter filter)
    {
        ArgumentNullException.ThrowIfNull(list);
        Definition = definition;
        this.list = list;
        this.filter = filter;
    }

    public AlertDefinition Definition { get; }

    public async Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // PageSize doubles as the banner count, so only the first five soonest-expiring rows are
        // requested.
        var outcome = await list.InvokeAsync(
            actor,
            new ExpiryListRequest { Filter = filter, Order = ExpiryListOrder.ByExpiry, PageSize = Named },
            cancellationToken).ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } page)
        {
            return null;
        }

        var items = new List<AlertItem>();
        items.AddRange(page.Rows.Select(row => new AlertItem(
            row.ProductName,
            row.BatchNo,
            row.Quantity,
            Date: row.ExpiresOn,
            Days: row.DaysRemaining)));
        // TotalRows counts every matching row, not just the named items, so the banner can report
        // more than it lists.
        return new AlertSourceRead(page.TotalRows, items);
    }
}
