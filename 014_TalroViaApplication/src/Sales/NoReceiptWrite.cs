using System.Collections.Immutable;
using TalroVia.Core.Ids;

namespace TalroVia.Application.Sales;

/// <summary>
/// What one No-Receipt approval writes.
/// </summary>
public sealed record NoReceiptWrite(
    NoReceiptPolicy Policy, bool HoldsPermission, bool ApproverAttested,
    IReadOnlyList<NoReceiptWanted> Wanted);
