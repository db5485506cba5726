/*
 * Names the figures that supplier report tiles show, each fixed to an explicit number rather than
 * its position.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>The figures the supplier reports put on their tiles.</summary>
[EditionFeature(Feature.InventoryStock)]
public enum SupplierFigure
{
    /// <summary>
    /// The explicit values mean that reordering or inserting members leaves every existing number
    /// unchanged.
    /// </summary>
    OwedNow = 1,
    OwedAtStart = 2,
    OwingSuppliers = 3,
    ActiveSuppliers = 4,
    OwedOverFirstBand = 5,
    FirstBandDays = 6,
    Paid = 7,
    PaidCount = 8,
    PaidInCash = 9,
    PaidByBank = 10,
    PaidByWallet = 11,
    Bought = 12,
    Bills = 13,
    Deliveries = 14,
    Quick = 15,
    QuickBills = 16,
    Waiting = 17,
    WaitingCount = 18,
    SentBack = 19,
    Returns = 20,
    ReturnedSuppliers = 21,
    Products = 22,
    CostsWentUp = 23,
    /// <summary>
    /// No member takes 24, so Billed follows CostsWentUp at 25.
    /// </summary>
    Billed = 25,
    Reduced = 26,
    OrdersMade = 27,
    OrdersOpen = 28,
    OrdersStillToCome = 29,
    OrdersLate = 30,
    Drafts = 31,
    DraftValue = 32,
    Ordered = 33,
    Arrived = 34,
    Suppliers = 35,
}
