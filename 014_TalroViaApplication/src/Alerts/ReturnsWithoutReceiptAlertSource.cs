using TalroVia.Application.Sales;
using TalroVia.Application.Security;

namespace TalroVia.Application.Alerts;

/// <summary>
/// Today's returns taken without a receipt: how many, and the most recent few by number, customer and value.
/// </summary>
public sealed class ReturnsWithoutReceiptAlertSource : IAlertSource
{
    public const int Named = 5;

    private readonly IReturnHistoryStore returns;
    private readonly Func<DateOnly> businessToday;

    public ReturnsWithoutReceiptAlertSource(IReturnHistoryStore returns, Func<DateOnly> businessToday)
    {
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(businessToday);

        this.returns = returns;
        this.businessToday = businessToday;
    }

    public AlertDefinition Definition => AlertCatalog.ReturnsWithoutReceipt;

    public Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (!actor.Permissions.Has(Definition.Permission))
        {
            return Task.FromResult<AlertSourceRead?>(null);
        }

        DateOnly today = businessToday();
        ReturnHistoryPage page = returns.SearchReturns(new ReturnHistorySearch(
            Limit: Named, FromBusinessDay: today, ToBusinessDay: today, Receipts: [ReturnReceiptKind.Without]));
        // The count covers every such return today even though at most Named are listed.
        var items = page.Rows
            .Select(row => new AlertItem(row.Number, row.CustomerName, Amount: row.Total, When: row.OccurredAtUtc))
            .ToList();
        return Task.FromResult<AlertSourceRead?>(new AlertSourceRead(page.TotalMatches, items));
    }
}
