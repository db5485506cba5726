using System.Collections.Immutable;

namespace TalroVia.Application.Sales;

/// <summary>
/// What one No-Receipt approval writes.
/// </summary>
public sealed record NoReceiptWrite(
    NoReceiptPolicy Policy, bool HoldsPermission, bool ApproverAttested,
    IReadOnlyList<NoReceiptWanted> Wanted);
