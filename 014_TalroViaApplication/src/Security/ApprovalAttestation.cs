using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>How a peer approval stands against the approver's live strength.</summary>
public enum ApprovalAttestationVerdict
{
    /// <summary>The approver is someone else, holds the permission, and could take the action alone.</summary>
    Honoured,

    /// <summary>It was the requester's own claim — refused under the shipped policy.</summary>
    SelfApproval,

    /// <summary>The approver has not the permission that authorises this action.</summary>
    ApproverLacksPermission,

    /// <summary>
    /// The approver holds the permission but its limit does not cover this amount — so the request was made
    /// precisely because the requester could not act alone.
    /// </summary>
    ApproverLimitTooLow,
}

/// <summary>
/// Whether a requester's own unlocked session may hand an operation to a named colleague to approve.
/// </summary>
/// <remarks>
/// <para>
/// The check refuses the combinations that would be no control at all: letting a requester approve
/// themselves, and letting a colleague approve more than their own role permits.
/// </para>
/// <para>
/// <b>The policy's own flag is what gates the self-claim, and this check reads it rather than assuming it.</b>
/// Holding the permission is deliberately not enough, because holding it is exactly what a requester
/// holds: which is the one case the request exists for.
/// </para>
/// </remarks>
public sealed class ApprovalAttestation
{
    private readonly Func<Guid, EffectivePermissionSet> resolve;
    private readonly Func<ApprovableOperation, ApprovalPolicy> policyFor;

    public ApprovalAttestation(Func<Guid, EffectivePermissionSet> resolve, Func<ApprovableOperation, ApprovalPolicy> policyFor)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(policyFor);
        this.resolve = resolve;
        this.policyFor = policyFor;
    }

    /// <summary>
    /// A zero <paramref name="requestedScaledUnits"/> is the caller saying the operation carries no money at
    /// all — there is no clue to judge an authorised sum against, and the limit is not consulted.
    /// </summary>
    /// <param name="requestedScaledUnits">
    /// The amount the authorised operation would carry, or zero when it carries no value.
    /// </param>
    public ApprovalAttestationVerdict Check(UserActor requester, Guid approverUid, ApprovableOperation operation, PermissionKey approverPermission, long requestedScaledUnits)
    {
        ArgumentNullException.ThrowIfNull(requester);

        // The identity test runs before the approver is resolved, so a self-claim is refused on
        // the policy flag alone, even when the requester holds the permission and a limit covering
        // the amount.
        if (approverUid == requester.UserUid && !policyFor(operation).SelfApprovalAllowed)
        {
            return ApprovalAttestationVerdict.SelfApproval;
        }

        // The approver's permissions are resolved live on each check, so a role change after the
        // request was raised is reflected here.
        EffectivePermissionSet approver = resolve(approverUid);
        if (!approver.Has(approverPermission))
        {
            return ApprovalAttestationVerdict.ApproverLacksPermission;
        }

        // Zero or any negative amount skips the limit entirely: a colleague holding the permission
        // is honoured whatever their limit. Only a positive amount, say 5000 scaled units against
        // a limit permitting 2000, yields ApproverLimitTooLow.
        return requestedScaledUnits <= 0L || approver.LimitFor(approverPermission).Permits(requestedScaledUnits)
            ? ApprovalAttestationVerdict.Honoured
            : ApprovalAttestationVerdict.ApproverLimitTooLow;
    }
}
