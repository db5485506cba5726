namespace TalroVia.Application.Customers;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

/// <summary>The attention alert for overdue customer debt: the distinct customers who owe past their due
/// date, read off the receivables ageing report's overdue slice. The count is the report's Customers-overdue
/// tile; the items are its first rows, most overdue first.</summary>
[EditionFeature(Feature.ReceivablesReport)]
public sealed class CustomersOverdueAlertSource : IAlertSource
{
    /// <summary>The number of customers the alert names.</summary>
    private const int Named = 5;

    private readonly IReceivablesAgeingStore store;
    private readonly Func<DateOnly> today;
    private readonly Func<int> utcOffsetMinutes;

    public CustomersOverdueAlertSource(
        IReceivablesAgeingStore store, Func<DateOnly> today, Func<int> utcOffsetMinutes)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(utcOffsetMinutes);
        this.store = store;
        this.today = today;
        this.utcOffsetMinutes = utcOffsetMinutes;
    }

    /// <inheritdoc />
    public AlertDefinition Definition => AlertCatalog.CustomersOverdue;

    /// <inheritdoc />
    public Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The receivables report reads balances and names, so the customer balance rung gates the alert.
        if (!actor.Permissions.Has(Permissions.CustomerViewBalance))
        {
            return Task.FromResult<AlertSourceRead?>(null);
        }

        var ageing = this.store.Read(new ReceivablesAgeingRequest(
            ReceivablesView.Overdue,
            Search: string.Empty,
            Offset: 0,
            PageSize: Named,
            Today: this.today(),
            this.utcOffsetMinutes())
        {
            Sort = ReceivablesSort.MostOverdue,
        });

        return Task.FromResult<AlertSourceRead?>(
            new AlertSourceRead(
                Count: ageing.Tiles.OverdueCount,
                Items: [.. ageing.Rows.Select(row => new AlertItem(
                    Name: row.Name, Amount: row.Overdue, Days: row.OldestDays))]));
    }
}
