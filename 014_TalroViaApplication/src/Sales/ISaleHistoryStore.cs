using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>The sale-history search over stored sales.</summary>
public interface ISaleHistoryStore
{
    /// <summary>One sale's stored document, or <c>null</c> when this store does not hold it.</summary>
    SaleHistoryDocument? Find(Guid uid);

    /// <summary>The stored sale whose BUSINESS number this is, or <c>null</c> when it holds none.</summary>
    SaleHistoryDocument? FindByNumber(string businessNumber);

    /// <summary>The most recent completed sale today — every user's when <paramref name="userUid"/> is null, else that user's own — or <c>null</c> when today has none (P0-15, §21.9).</summary>
    SaleSummary? Last(Guid? userUid = null);

    /// <summary>The stored sales matching every narrowing at once, most recent first.</summary>
    IReadOnlyList<SaleSummary> Search(SaleSearch search);

    /// <summary>One screen of the stored sales, and how many lie beyond it (Tech Spec §21.4) — the sales screen loads a screen's worth, not the whole history.</summary>
    SalePage SearchPage(SaleSearch search);

    /// <summary>
    /// One sale's consequences read back for the drill-in (P3-1): what was taken back (§20), what moved
    /// because of it (§18.1, §22.1), the paper agreements written against it (§8.5) and the sale's own import
    /// acts.
    /// </summary>
    SaleDetail Detail(Guid uid);

    /// <summary>What this store holds recorded against the sale's RECEIPT journal entry (§16.2) — the reprint screen's source.</summary>
    global::TalroVia.Application.Printing.FinalisedDocumentReceipt Receipt(Guid uid);
}

/// <summary>One stored sale's record and the payments it was settled with.</summary>
public sealed class SaleHistoryDocument
{
    /// <summary>
    /// The sale's own stored record, read back as it was committed.
    /// </summary>
    public required SaleRecord Record { get; init; }
    /// <summary>
    /// One amount per payment, so a split sale carries several.
    /// </summary>
    public required IReadOnlyList<Money> Payments { get; init; }
    /// <summary>The export agency's identifier — present only where the printed slip showed it (TAX-05).</summary>
    public string? InvoiceNumber { get; init; }
}

/// <summary>The narrowing a sale search applies — combined with AND. Null keeps are the screen's "off" switches.</summary>
public sealed record SaleSearch
{
    /// <summary>
    /// The first and last days are both inclusive, so a one-day search sets FirstDay equal to
    /// LastDay.
    /// </summary>
    public required DateOnly FirstDay { get; init; } // inclusive, in the branch's LOCAL business day
    public required DateOnly LastDay { get; init; } // inclusive
    public string? Text { get; init; } // number fragment, customer name or phone
    /// <summary>
    /// Null leaves settlement unfiltered; a value keeps only sales standing that way.
    /// </summary>
    public SaleSettlement? Settlement { get; init; }
    /// <summary>
    /// When false, this narrowing is off rather than asking for sales without a professional
    /// invoice.
    /// </summary>
    public bool WithProfessionalInvoice { get; init; }
    /// <summary>"The sales made with this product" (P2-5-01).</summary>
    public Guid? ProductUid { get; init; }

    /// <summary>The shape a sale export takes (P2-3-09, §21.8, §5.2a).</summary>
    public ExportShape Shape { get; init; }

    /// <summary>Which column the grid sorts by (P2-5-03, §21.4). Null keeps the screen's own default.</summary>
    public SaleSortColumn? SortColumn { get; init; }

    /// <summary>Whether the sort reverses.</summary>
    public bool SortDescending { get; init; }

    /// <summary>Which text fields the narrowing reads (§21.4). Null keeps the screen's own default.</summary>
    public SaleTextFields? TextFields { get; init; }
}

/// <summary>One page of stored sales (P2-5-02).</summary>
public sealed record SalePage
{
    /// <summary>
    /// Holds only this screen's rows; TotalCount is the whole match, so 50 rows beside a TotalCount
    /// of 230 leaves 180 beyond this page.
    /// </summary>
    public required IReadOnlyList<SaleSummary> Sales { get; init; }
    public required int TotalCount { get; init; }
}

/// <summary>
/// What one stored sale shows in the history grid (§19.8).
/// </summary>
public sealed record SaleSummary
{
    public required Guid Uid { get; init; }
    public required string Number { get; init; }
    /// <summary>
    /// The moment the sale completed, while BusinessDay is the branch's local day it is filed
    /// under.
    /// </summary>
    public required Instant CompletedAt { get; init; }
    public required DateOnly BusinessDay { get; init; }
    public required SaleSettlement Settlement { get; init; }
    /// <summary>
    /// Held in minor units, so 1250 in a two-decimal currency reads as 12.50.
    /// </summary>
    public required long TotalMinorUnits { get; init; }
    public required string Currency { get; init; }
    /// <summary>
    /// Held in thousandths of the unit named by QuantityUnit, so 1500 means 1.5 of it.
    /// </summary>
    public required long TotalQuantityMilli { get; init; }
    /// <summary>The unit quantity is expressed in (P2-5-03) — a loose-stock product's total is metres or kilograms, not pieces.</summary>
    public required string QuantityUnit { get; init; }
    public required string? CustomerName { get; init; }
    public required string? CustomerBusinessTaxNumber { get; init; }
    public required string? CustomerRegistrationNumber { get; init; }
    public required bool HasProfessionalInvoice { get; init; }
    /// <summary>
    /// The search renders each entry as its own string.
    /// </summary>
    public required IReadOnlyList<string> Taken { get; init; }

    /// <summary>The export agency's identifier of the posted document — null when none was posted (TAX-05, §21.8).</summary>
    public required string? InvoiceNumber { get; init; }
}

/// <summary>A sale's consequences, read back for its drill-in (P3-1).</summary>
public sealed record SaleDetail
{
    /// <summary>
    /// One row per sold line as the sale recorded it.
    /// </summary>
    public required IReadOnlyList<SaleDetailLine> Lines { get; init; }
    /// <summary>What the sale was settled with, one line per movement (a split sale answers with several).</summary>
    public required IReadOnlyList<SettlementOrigin> Settled { get; init; }
    /// <summary>Everything taken back, most recent first.</summary>
    public required IReadOnlyList<SaleReturn> Returns { get; init; }
    /// <summary>Store credit THIS sale issued (P3-1.1). Empty when none was.</summary>
    public required IReadOnlyList<IssuedStoreCredit> IssuedCredits { get; init; } = [];
    /// <summary>
    /// The stock movements the sale caused, each with its own recorded rows.
    /// </summary>
    public required IReadOnlyList<SaleConsequence> MovesStock { get; init; }
    /// <summary>
    /// The money movements the sale caused, each with its own recorded rows.
    /// </summary>
    public required IReadOnlyList<SaleConsequence> MovesMoney { get; init; }
    /// <summary>
    /// One row per line that carries a warranty.
    /// </summary>
    public required IReadOnlyList<WarrantyViewRow> Warranties { get; init; }
    /// <summary>What was traded in against this sale's buyback documents (D2-3), most recent first.</summary>
    public required IReadOnlyList<TradeInOnSale> TradeIns { get; init; }
    /// <summary>The paper agreements written against this sale (§8.5).</summary>
    public required IReadOnlyList<ImportRecord> Imports { get; init; }

    /// <summary>Each serialized or lotted line's recorded unit facts, keyed by its line number. Empty where no line recorded any.</summary>
    public required IReadOnlyDictionary<int, UnitFactsView> UnitFacts { get; init; } = new Dictionary<int, UnitFactsView>();
}

/// <summary>The settlement ledger's origin record for how a sale was paid (§18.1).</summary>
public sealed record SettlementOrigin(Guid MovementUid, Guid MethodUid, long AmountMinorUnits, SettlementRole Role);

/// <summary>
/// One sold line in the drill-in, holding values recorded at sale time rather than read again from
/// the current catalogue.
/// </summary>
public sealed record SaleDetailLine
{
    public required string ProductName { get; init; }
    public required string Sku { get; init; }
    /// <summary>The pricing seam's coarse verdict for the line, recorded at sale time (QV-34).</summary>
    public required string PricingSource { get; init; }
    /// <summary>
    /// Held in thousandths of QuantityUnit, so 2000 means 2 pieces or 2 kilograms.
    /// </summary>
    public required long QuantityMilli { get; init; }
    public required string QuantityUnit { get; init; }
    /// <summary>Positive on a sale, negative on a return row (§19.2 step 13).</summary>
    public required long TotalMinorUnits { get; init; }
    public required string Currency { get; init; }
    /// <summary>Whether this line was exchanged — lifts a "Returned" flag into "Returned and replaced" (§20).</summary>
    public required bool WasReplaced { get; init; }

    /// <summary>What the cashier did NOT charge for the line — recorded at sale time (PROD-NEXT-309, §19.1).</summary>
    public required long DiscountMinorUnits { get; init; }
}

/// <summary>One taken-back line recalled under its sale — the return's own recorded totals.</summary>
public sealed record SaleReturn
{
    /// <summary>
    /// Identifies this return, which the correction and undo paths address.
    /// </summary>
    public required Guid ReturnUid { get; init; }
    public required Instant At { get; init; }
    public required string Reason { get; init; }
    public required Guid ByUserUid { get; init; }
    /// <summary>Cash handed back — 0 on an exchange (§20 step 5, §18.3).</summary>
    public required Money CashRefund { get; init; }
    public required bool StoreCreditIssued { get; init; }
    /// <summary>
    /// True when the return lowered what the customer owes on account rather than paying out.
    /// </summary>
    public required bool CustomerSettlementAccountReduced { get; init; } // §20 step 6
    public required bool ReceiptCorrected { get; init; }
    /// <summary>
    /// The return's place in the sequence of returns against this sale.
    /// </summary>
    public required int SequenceNumber { get; init; }
    /// <summary>
    /// A voided return is still listed under its sale, with this set.
    /// </summary>
    public required bool Voided { get; init; }
    public required IReadOnlyList<SalesMovementLineRow> ReplacementLines { get; init; }
}

/// <summary>A sale's consequence recalled: the movement's own recorded rows.</summary>
public sealed record SaleConsequence(Guid MovementUid, string Observation, IReadOnlyList<StockMovementLineRow> StockRows, IReadOnlyList<SettlementMovementLineRow> MoneyRows);

/// <summary>A warranty as the sale recorded it — committed window, term wording and the card number (§6.6).</summary>
public sealed record WarrantyViewRow(int LineNumber, DateOnly StartDay, DateOnly EndDay, string Term, string? Card);

/// <summary>What a sale took in against its buyback documents (D2-3): the payout they printed and the device traded in.</summary>
public sealed record TradeInOnSale(Money Payout, string? DeviceLabel, string? AssetTag, Instant At);

/// <summary>One store-credit issue on a sale, by its receipt line (P3-1.1).</summary>
public sealed record IssuedStoreCredit(int ReceiptLineNumber, Money Amount, Instant At);
