using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>A batch pick parked for a manager: the expired or out-of-FEFO lot the cashier
/// chose, the permission a confirmation must carry, and the reason given.</summary>
/// <param name="BatchUid">The lot the cashier picked; the confirmation replays this pick.</param>
/// <param name="Permission">The override permission the approver must hold (expiry or FEFO).</param>
/// <param name="Reason">The override reason the cashier gave with the pick.</param>
/// <param name="ProductName">The product's display name, for the approval modal.</param>
public sealed record PendingBatchOverride(Guid BatchUid, PermissionKey Permission, string Reason, string ProductName);
