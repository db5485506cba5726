namespace TalroVia.Application.Sales;

using System;
using System.Collections.Generic;
using TalroVia.Core.Monetary;

/// <summary>
/// One row of the returns screen's history list, already joined. It carries the return and its customer, shown by name as on the sales page. It also carries its user and approver, its branch and till, and, when the return is also a product replacement, the replacement sale's number and total.
/// How much comes off the customer's account is its own column, apart from <see cref="Total"/> and <see cref="ReplacementTotal"/>.
/// <see cref="Settlement"/> holds the return's settlement lines, one per tender.
/// </summary>
public sealed record ReturnHistoryRow(
    Guid Uid,
    string Number,
    Guid SaleUid,
    string SaleNumber,
    Guid CustomerUid,
    string CustomerName,
    string Reason,
    Money Total,
    Money AccountReduction,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay,
    Guid UserUid,
    Guid ApproverUid,
    Guid BranchUid,
    Guid RegisterUid,
    Guid LocationUid,
    string Note,
    bool WithoutInvoice,
    ReturnOutcomeKind Outcome,
    Guid ReplacementSaleUid,
    string ReplacementSaleNumber,
    Money ReplacementTotal,
    IReadOnlyList<ReturnSettlement> Settlement,
    Guid ReplacedByReturnUid = default,
    string ReplacedByReturnNumber = "",
    Guid ReplacesReturnUid = default,
    string ReplacesReturnNumber = "",
    Guid VoidUid = default,
    string VoidReason = "",
    System.DateTimeOffset VoidedAtUtc = default,
    Guid VoidedByUid = default)
{
    /// <summary>The later return this one was replaced by; empty while it stands.</summary>
    public Guid ReplacedByReturnUid { get; init; } = ReplacedByReturnUid;

    /// <summary>
    /// Empty by default, and left empty while this return stands; only meaningful alongside
    /// ReplacedByReturnUid.
    /// </summary>
    public string ReplacedByReturnNumber { get; init; } = ReplacedByReturnNumber;

    /// <summary>The earlier return this one replaced.</summary>
    public Guid ReplacesReturnUid { get; init; } = ReplacesReturnUid;

    /// <summary>
    /// Empty by default when this return replaced no earlier one.
    /// </summary>
    public string ReplacesReturnNumber { get; init; } = ReplacesReturnNumber;

    /// <summary>The void of this return, if any, together with its reason, time and user.</summary>
    public Guid VoidUid { get; init; } = VoidUid;

    /// <summary>
    /// Reason, time and user of the void default to empty, default and Guid.Empty; read them only
    /// when IsVoided is true.
    /// </summary>
    public string VoidReason { get; init; } = VoidReason;
    /// <summary>
    /// Defaults to the zero DateTimeOffset, so a row that was never voided still carries a value
    /// here; check IsVoided rather than this field.
    /// </summary>
    public System.DateTimeOffset VoidedAtUtc { get; init; } = VoidedAtUtc;

    /// <summary>The user the void is attributed to.</summary>
    public Guid VoidedByUid { get; init; } = VoidedByUid;

    /// <summary>True when a later return replaced this one.</summary>
    public bool IsReplaced => ReplacedByReturnUid != Guid.Empty;

    /// <summary>True when this return was voided.</summary>
    public bool IsVoided => VoidUid != Guid.Empty;

    /// <summary>Standing, replaced or voided, said in one place. Voided wins over a replacement link.</summary>
    public ReturnStatusKind Status =>
        IsVoided ? ReturnStatusKind.Voided :
        IsReplaced ? ReturnStatusKind.Replaced :
        ReturnStatusKind.Standing;
}
