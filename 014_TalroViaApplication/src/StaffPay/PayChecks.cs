using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>The checks every use shares. They run in sequence and the first refusal sets the
/// answer.</summary>
[EditionFeature(Feature.Payslips)]
internal static class PayChecks
{
    /// <summary>Resolves who the call is about and refuses the answers that do not need the
    /// person. The authority runs first: a client asking about a person gets the same refusal
    /// whether that person exists or not. Collecting one's own pay is refused and audited.</summary>
    public static async Task<(PayVerdict? Refused, User? Person)> PersonAsync(
        StaffPayServices services, BranchRoleSource branchRole, IAuditWriter audit,
        AuditEntityType entity, Guid branchUid, Func<Guid?> registerUid,
        UserActor actor, Guid staffUid, CancellationToken cancellationToken)
    {
        // Checked before the lookup so a client cannot learn from the answer whether a staff uid
        // exists.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return (PayVerdict.NotCoordinator, null);
        }

        var person = services.Users.Find(staffUid);
        if (person is null)
        {
            return (PayVerdict.UnknownPerson, null);
        }

        // Only reached for a known person; the refusal is written to the audit before the verdict
        // returns.
        if (StaffPayOwn.IsRefused(services, actor, staffUid))
        {
            // The register uid is read at the moment of refusal, not when the checks were set up.
            await StaffPayOwn.AuditRefusalAsync(
                audit, actor, entity, branchUid, registerUid(), cancellationToken).ConfigureAwait(false);
            return (PayVerdict.OwnPay, null);
        }

        return (null, person);
    }

    /// <summary>The account to draw on or null. Absent and disabled read the same: neither can
    /// carry a payment.</summary>
    public static FinancialAccount? UsableAccount(IFinancialAccountStore accounts, Guid uid)
    {
        // A null account and an inactive one both come back as null, so callers refuse the two the
        // same way.
        var account = accounts.Find(uid);
        return account is null || !account.IsActive ? null : account;
    }

    /// <summary>A sum for the whole payslip: same currency as the paying branch, never
    /// negative.</summary>
    public static bool IsAmount(Money amount, Currency currency)
        => amount.Currency == currency && !amount.IsNegative;

    /// <summary>A line amount is entered as a positive figure, so a zero or negative line is
    /// refused.</summary>
    public static bool IsPositive(Money amount, Currency currency)
        => amount.Currency == currency && amount.ScaledUnits > 0;
}
