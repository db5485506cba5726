using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What entering a supplier's bill came to, as the endpoint returns it. Each refusal names the cause a
/// clerk must be able to act on, and none of them disclose a fact about a record the caller was not
/// allowed to read.
/// </summary>
#pragma warning disable HAI002 // Each refusal is named because the clerk must be able to act on the cause.
[EditionFeature(Feature.PurchaseBookkeeping)]
public enum EnterBillVerdict
{
    /// <summary>Entered.</summary>
    Applied = 1,

    /// <summary>No supplier.</summary>
    SupplierRequired = 2,

    /// <summary>The supplier is unknown, archived, or not granted to the caller - indistinguishable on purpose.</summary>
    UnknownSupplier = 3,

    /// <summary>A bill with no receipt has nothing to post.</summary>
    NoReceipts = 4,

    /// <summary>A named receipt does not exist or is not readable by the caller - indistinguishable on purpose.</summary>
    UnknownReceipt = 5,

    /// <summary>A receipt belongs to a different supplier than the bill.</summary>
    ReceiptOfAnotherSupplier = 6,

    /// <summary>A named receipt has been voided since the clerk opened the form.</summary>
    ReceiptVoided = 7,

    /// <summary>A receipt is already billed, by another bill or by a purchase - a second bill for it would have nothing left to post.</summary>
    ReceiptAlreadyBilled = 8,

    /// <summary>A receipt carries no cost, or lines that do not agree on it - its goods were never valued, so the bill has nothing defensible to post.</summary>
    ReceiptNotBillable = 9,

    /// <summary>The named receipts are taken into different locations.</summary>
    ReceiptsAtDifferentLocations = 10,

    /// <summary>A bill line names a receipt line that is not on the bill.</summary>
    UnknownReceiptLine = 11,

    /// <summary>A despatch, charge or other line price is negative.</summary>
    PriceNegative = 12,

    /// <summary>The lines do not add up to the stated total - an imported bill arriving wrong is caught here, not after it has been posted.</summary>
    DoesNotReconcile = 13,

    /// <summary>The bill was to be recorded paid and no series numbers receipts of payment.</summary>
    NoNumberingSeries = 14,

    /// <summary>A component or the whole paid more than the bill - accepted would have opened a negative balance, and a balance that can go negative measures nothing.</summary>
    PaidExceedsTotal = 15,

    /// <summary>A money leg was stated with no method behind it.</summary>
    NoPaymentSeries = 16,

    /// <summary>A cash amount exceeds the drawer's expected balance.</summary>
    ExceedsDrawer = 17,

    /// <summary>The operator is not permitted to pay out of the cash float.</summary>
    DrawerNotPermitted = 18,

    /// <summary>The same receipt is named twice.</summary>
    ReceiptNamedTwice = 19,

    /// <summary>A charge or allowance line's total is zero - a purchase line always moves the bill.</summary>
    LineTotalInvalid = 20,

    /// <summary>The account the money leaves would be overdrawn and the capability does not permit going below zero.</summary>
    InsufficientFunds = 21,
}
