// File owner: Staff Pay payslip sharing. Resolves a payslip and the number to share it to
// for the WhatsApp handoff, and audits the share.
using System.Security.Cryptography;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The idempotency key for one payslip's share, derived from the stored batch key and
/// the person so every part of a multi person share carries a stable key of its own. The zero
/// batch key (a refusal, legacy history) means no key.</summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPayKeys
{
    /// <summary>
    /// The same batch and person always give the same key. Different people in one batch get
    /// different keys, because the person's bytes are hashed along with the batch bytes.
    /// </summary>
    public static Guid ForPerson(Guid batch, Guid staffUid)
    {
        if (batch == Guid.Empty)
            return Guid.Empty;
        // The 32-byte buffer holds the 16 batch bytes followed by the 16 person bytes. Both
        // TryWriteBytes calls fit exactly, so neither fails.
        Span<byte> input = stackalloc byte[32];
        batch.TryWriteBytes(input[..16]);
        staffUid.TryWriteBytes(input[16..]);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(input, hash);
        // Only the first 16 of the 32 hash bytes are kept, which is the size a Guid takes.
        return new Guid(hash[..16]);
    }
}

/// <summary>Which payslip to resolve for sharing, and the number typed once for sending it
/// (blank shares to the number held on the staff record; a typed number is used once and
/// never written back).</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record SharePayslip(Guid PayslipUid, string? NumberOnce = null);

/// <summary>The outcome: the payslip, the number to share it to, and whether that number
/// came from the staff record.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayslipShareData(PayslipDetail Detail, string Number, bool FromRecord);

[EditionFeature(Feature.StaffPay)]
public readonly record struct PayslipShareOutcome(
    PayslipShareVerdict Verdict,
    PayslipShareData? Data = null)
{
    /// <summary>
    /// Every refusal carries no data, so Shared is the only case where Data is set.
    /// </summary>
    public bool Shared => Verdict == PayslipShareVerdict.Shared;

    public static PayslipShareOutcome Refused(PayslipShareVerdict verdict) => new(verdict);
}

/// <summary>
/// Resolves a standing payslip and the number to share it to, and writes the audit row.
/// The channel is the device handoff; an employee device is refused.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SharePayslipOperation : GuardedOperation<SharePayslip, PayslipShareOutcome>
{
    /// E.164 plus a country code is at most 15 digits; 40 leaves headroom for separators.
    private const int LongestNumber = 40;

    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    private readonly PayAuditor auditor;
    /// <summary>
    /// With no branch role source, the employee-device check is left to
    /// StaffPayChecks.IsClientAsync.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    public SharePayslipOperation(
        StaffPayServices services,
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);
        this.services = services;
        this.ledger = ledger;
        this.branchRole = branchRole;
        // The auditor gets the same audit writer, branch and register as the base class uses for
        // refusals.
        auditor = new PayAuditor(audit, branchUid, registerUid);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override async Task<PayslipShareOutcome> ExecuteAsync(UserActor actor, SharePayslip request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Only an employee device is blocked; the handoff opens the device's own app.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
            return PayslipShareOutcome.Refused(PayslipShareVerdict.NotCoordinator);

        PayslipDetail? detail = ledger.Payslip(request.PayslipUid);
        if (detail is null)
            return PayslipShareOutcome.Refused(PayslipShareVerdict.UnknownPayslip);
        // A voided payslip no longer stands (Payslip.Stands), so it is not shared.
        if (!detail.Payslip.Stands)
            return PayslipShareOutcome.Refused(PayslipShareVerdict.Voided);

        // A typed value that is only whitespace counts as blank and falls back to the staff
        // record.
        string typed = (request.NumberOnce ?? string.Empty).Trim();
        bool fromRecord = typed.Length == 0;
        // A missing user or a missing phone both become an empty number, which is refused as
        // NoNumber.
        string number = fromRecord
            ? (services.Users.Find(detail.Payslip.StaffUid)?.Phone ?? string.Empty).Trim()
            : typed;
        // The length check counts characters, not digits, and the number is not otherwise
        // validated.
        if (number.Length == 0 || number.Length > LongestNumber)
            return PayslipShareOutcome.Refused(PayslipShareVerdict.NoNumber);

        // Only a share that goes ahead is audited: the person, the payslip, and whether the
        // number came from the record or was typed once.
        await auditor.WriteAsync(
            AuditAction.PayslipShared,
            AuditEntityType.Payslip,
            detail.Payslip.Uid,
            actor.UserUid,
            FormattableString.Invariant($"staff={detail.Payslip.StaffUid:D};payslip={detail.Payslip.DocumentNumber}"),
            FormattableString.Invariant($"staff={detail.Payslip.StaffUid:D};payslip={detail.Payslip.DocumentNumber};via=whatsapp;number={(fromRecord ? "record" : "typed_once")}"),
            reason: string.Empty,
            cancellationToken)
            .ConfigureAwait(false);

        // The number goes back to the caller for the handoff, but the audit row records only where
        // it came from, never the number itself.
        return new PayslipShareOutcome(PayslipShareVerdict.Shared, new PayslipShareData(detail, number, fromRecord));
    }
}
