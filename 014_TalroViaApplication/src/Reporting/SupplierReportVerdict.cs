using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Which of the seven reports was asked for. Exists because the balance statement must never
/// become a whole-database listing when its box is left empty: it names a supplier to be shown
/// or stops, similar to the refund disclosure stopping when the cashier names nobody.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public enum SupplierReport
{
    /// <summary>Every bill, invoice and quick buy, with the balance beside it. Days and a place; a supplier may be named.</summary>
    Purchases = 1,

    /// <summary>Every payment that left a supplier's account. Days only - a place never held one.</summary>
    Payments = 2,

    /// <summary>What is owed and on which bill. Owed now and run over are standing, so they carry no range of their own.</summary>
    PayablesAgeing = 3,

    /// <summary>A supplier's own trail. Asking for it without one named is refused.</summary>
    Statement = 4,

    /// <summary>
    /// What was bought per product, with what it cost then and now beside it. Days and a
    /// place, like <see cref="Purchases"/>; buying tiles its quantity and its spend so the
    /// same money is never counted twice, and price movement reads where both readings exist.
    /// </summary>
    PurchaseHistory = 5,

    /// <summary>
    /// The purchase orders board. An order is ordered and due on a day, so it reads where one
    /// was signed and where it is expected.
    /// </summary>
    PurchaseOrders = 6,

    /// <summary>
    /// Goods sent back to a supplier and what took them. Days only - there is no open balance on a
    /// return document, and it must never be taken that there is.
    /// </summary>
    Returns = 7,
}

/// <summary>How the supplier report answered.</summary>
[EditionFeature(Feature.InventoryStock)]
public enum SupplierReportVerdict
{
    /// <summary>
    /// Numbered from 1, so an unset zero is never read as reported.
    /// </summary>
    Reported = 1,

    /// <summary>The statement was asked for without a supplier named.</summary>
    SupplierRequired = 2,

    /// <summary>The balances may not be shown to this reader.</summary>
    BalanceNotPermitted = 3,
}
