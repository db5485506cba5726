namespace TalroVia.Domain.Procurement;

/// <summary>Why a supplier return was refused, or that one went through.</summary>
public enum PurchaseReturnVerdict
{
    /// <summary>
    /// Recorded is the only value under which a return was written.
    /// </summary>
    Recorded = 1,
    UnknownBill,
    NoLines,
    UnknownLine,
    ExceedsReturnable,
    ReasonRequired,
    NoNumberingSeries,
    DoesNotReconcile,

    LotRequired,

    ExceedsLot,

    /// <summary>
    /// The bill changed between the request being composed and being applied.
    /// </summary>
    BillChanged,

    DevicesRequired,

    DeviceNotReturnable,


    DevicesNotPermitted,

    DeviceVariantMoved,
}
