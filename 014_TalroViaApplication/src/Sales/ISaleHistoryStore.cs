namespace TalroVia.Application.Sales;

/// <summary>The sale-history search over stored sales.</summary>
public interface ISaleHistoryStore
{
    /// <summary>One sale's stored document, or <c>null</c> when this store does not hold it.</summary>
    SaleHistoryDocument? Find(Guid uid);

    /// <summary>The stored sale whose BUSINESS number this is, or <c>null</c> when it holds none.</summary>
    SaleHistoryDocument? FindByNumber(string businessNumber);

    /// <summary>The most recent completed sale today — every user's when <paramref name="userUid"/> is null, else that user's own — or <c>null</c> when today has none.</summary>
    SaleSummary? Last(Guid? userUid = null);

    /// <summary>The stored sales matching every narrowing at once, most recent first.</summary>
    IReadOnlyList<SaleSummary> Search(SaleSearch search);

    /// <summary>One screen of the stored sales, and how many lie beyond it — the sales screen loads a screen's worth, not the whole history.</summary>
    SalePage SearchPage(SaleSearch search);

    /// <summary>
    /// One sale read back for the drill-in: its document, its totals, its settlement and where it was
    /// sold, or <c>null</c> when this store does not hold it.
    /// </summary>
    SaleDetail? Detail(Guid uid);

    /// <summary>What this store holds recorded against the sale's RECEIPT journal entry — the reprint screen's source.</summary>
    global::TalroVia.Application.Printing.FinalisedDocumentReceipt Receipt(Guid uid);
}
