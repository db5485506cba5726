namespace TalroVia.Domain.Procurement;

/// <summary>Where a bill's stock movement came from, which decides what undoing it must do.</summary>
public enum BillStockSource
{
    /// <summary>The historical path: this bill's own stamp. Nothing else in the shop can share it.</summary>
    Bill = 0,

    /// <summary>Stock arrived on a goods receipt that was not billed until after it happened.</summary>
    Receipts = 1,

    /// <summary>The bill is the stock document; voiding it removes the movements itself.</summary>
    QuickPurchase = 2,
}
