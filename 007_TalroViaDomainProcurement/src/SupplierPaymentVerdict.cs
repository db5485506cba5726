namespace TalroVia.Domain.Procurement;

/// <summary>
/// What one request to pay a supplier produced.
///
/// A single payment can settle several bills at once, or make a payment on account that names no bill and is settled
/// later from a statement. Either way the amount is what changed hands, the allocations say which bills it reduced and
/// by how much, and the rest is what the supplier is now holding in credit.
/// </summary>
public enum SupplierPaymentVerdict
{
    /// <summary>
    /// Recorded is the only value for which SupplierPaymentOutcome.Applied is true.
    /// </summary>
    Recorded = 1,
    UnknownSupplier,
    AmountRequired,
    AllocationNotOpen,
    OverAllocated,
    NoNumberingSeries,
    NoOpenSession,

    /// <summary>Would take more out of the drawer than is in it now.</summary>
    ExceedsDrawer,
    DrawerNotPermitted,

    UnknownPayment,
    ReasonRequired,
    AlreadyVoided,

    /// <summary>
    /// The supplier's credit changed between the request being composed and being applied.
    /// </summary>
    CreditChanged,

    CreditInUse,

    FromTradeIn,

    InsufficientFunds,

    UnknownAccount,
}
