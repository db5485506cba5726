/*
 * Builds the audit trail for staff pay. PayAuditor stamps each change event with the branch it was
 * built for and the register that its delegate returns at write time, and Balances turns a staff
 * member's balances into one invariant-culture text line for the before and after values, with
 * only the staff id when balances are null. PayReadAudit separately logs each sensitive payslip
 * read under the acting user.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Writes audit events for pay changes.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
internal sealed class PayAuditor(IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
{
    /// <summary>
    /// The register delegate is called on every write rather than once, so each event carries the
    /// register current at that moment.
    /// </summary>
    public Task WriteAsync(
        AuditAction action, AuditEntityType entity, Guid entityUid, Guid actorUid,
        string? before, string? after, string reason, CancellationToken cancellationToken) =>
        audit.WriteAsync(new AuditEvent
        {
            Action = action,
            EntityType = entity,
            EntityUid = entityUid,
            ActorUid = actorUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            BeforeValue = AuditValue.FromText(before),
            AfterValue = AuditValue.FromText(after),
            Reason = reason,
        }, cancellationToken);

    /// <summary>Balances in scaled units, staff included.</summary>
    public static string Balances(Guid staffUid, PayBalances? balances) => balances is null
        ? FormattableString.Invariant($"staff={staffUid:D}")
        : FormattableString.Invariant(
            $"staff={staffUid:D};owed_e4={balances.Owed.ScaledUnits};advance_e4={balances.Advance.ScaledUnits};loan_e4={balances.Loan.ScaledUnits}");
}

/// <summary>Records sensitive payroll reads.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
internal static class PayReadAudit
{
    /// <summary>
    /// This returns nothing to await, unlike WriteAsync. The entity id defaults to null, so a read
    /// can be logged without naming a payslip.
    /// </summary>
    public static void Record(
        IAuditWriter audit, UserActor actor,
        Guid branchUid, Guid? registerUid, string reason, Guid? entityUid = null) =>
        audit.Enqueue(new SensitiveRead(SensitiveReadKind.StaffPay, actor.UserUid, branchUid,
            AuditEntityType.Payslip, entityUid)
        {
            RegisterUid = registerUid,
            Reason = reason,
        }.ToEvent());
}
