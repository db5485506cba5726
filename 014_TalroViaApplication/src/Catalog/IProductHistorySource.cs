using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>Reads a product's raw sale lines and audit rows for its history chart.</summary>
public interface IProductHistorySource
{
    /// <summary>The currency the amounts are kept in.</summary>
    Currency Currency { get; }

    /// <summary>The product's settled sale lines from <paramref name="firstDay"/> to <paramref name="lastDay"/>, both inclusive.</summary>
    IReadOnlyList<ProductSaleLine> SaleLines(Guid productUid, DateOnly firstDay, DateOnly lastDay);

    /// <summary>When the product was last sold, null when never.</summary>
    DateTimeOffset? LastSold(Guid productUid);

    /// <summary>The product's audit rows from <paramref name="fromUtc"/> up to, not including, <paramref name="beforeUtc"/>, latest first.</summary>
    IReadOnlyList<ProductAuditRow> AuditRows(Guid productUid, DateTimeOffset fromUtc, DateTimeOffset beforeUtc);
}
