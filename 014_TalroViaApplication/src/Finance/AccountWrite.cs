/*
 * Carries one account write as a single value for IFinancialAccountStore.Write: the account and
 * branch, an optional payment method and opening journal, and guard flags.
 */
using System.Collections.Generic;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>
/// Both Require flags default to false and AuditWithin to null, so a caller names them only when it
/// needs them.
/// </summary>
public sealed record AccountWrite(
    FinancialAccount Account,
    Guid BranchUid,
    bool IsNew,
    PaymentMethod? Method,
    IReadOnlyList<Guid> MethodFieldUids,
    LedgerJournal? Opening,
    IReadOnlyList<Guid> OpeningLedgerUids,
    DateOnly OpeningDay,
    DateTimeOffset OpeningAt,
    bool RequireZeroBalance = false,
    bool RequireNoMovement = false,
    TalroVia.Core.Auditing.AuditEvent? AuditWithin = null);
