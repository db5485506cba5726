using TalroVia.Application.Security;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The buyer on a no-receipt refund. Both fields are plain strings and nothing here checks them, so
/// an empty name or phone is carried as it stands.
/// </summary>
public readonly record struct NoReceiptCustomer(string Name, string Phone);

/// <summary>One line the buyer wants without a receipt. The quantity is in base-scaled units.</summary>
public readonly record struct NoReceiptWanted(Guid ProductUid, long BaseScaledUnits);

/// <summary>
/// A line asked for beyond what is available: what was asked and what is available.
/// </summary>
public readonly record struct NoReceiptOverSold(
    Guid ProductUid,
    string ProductName,
    long RequestedBase,
    long AvailableBase);

/// <summary>
/// Which <see cref="NoReceiptApprovalReasons"/> apply and the facts the operator must see.
/// </summary>
public sealed record NoReceiptApprovalFacts(
    NoReceiptApprovalReasons Reasons,
    Money Total,
    Money DayTotalBefore,
    int DayReturnsBefore,
    Money PerReturnLimit,
    Money PerDayLimit,
    IReadOnlyList<NoReceiptOverSold> OverSold);

/// <summary>
/// The hosted seams the no-receipt refund needs.
/// </summary>
public sealed record NoReceiptDependencies(
    INoReceiptPolicySource Policy,
    INoReceiptPricing Pricing,
    INoReceiptFacts Facts,
    TalroVia.Application.Inventory.IBatchStore Batches,
    Func<Guid, NoReceiptCustomer?> Customer,
    ApprovalAttestation Approvals,
    Func<RefundMethod?>? StoreCredit,
    // The exchange-credit payment method's display name.
    Func<string> ExchangeCreditName,
    OperationJournal Journal,
    int DeviceOrdinal);
