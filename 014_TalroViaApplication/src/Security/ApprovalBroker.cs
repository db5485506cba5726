/*
 * Decides whether a clerk's approvable operation may go ahead, and returns an ApprovalOutcome
 * verdict. RequestAsync first checks the requester's own permission and then the policy mode. It
 * then tries self-approval through a confirmation prompt. Failing that, it collects an approver
 * credential, identifies it and checks that approver's permission and ceiling. Grants, denials and
 * the sell-at-minimum alternative pass through WriteAsync to the audit writer, and grants are also
 * handed to the optional ApprovalGrants. The optional directory and scheduler only shape the
 * approver list shown in the credential prompt.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using TalroVia.Core.Auditing;

using TalroVia.Core.Capabilities;

using TalroVia.Core.Monetary;



namespace TalroVia.Application.Security;



/// <summary>Brings a manager in to authorise an action the clerk cannot.</summary>

public sealed class ApprovalBroker : IApprovalBroker

{

    /// <summary>Failed identifications after which the request is given up.</summary>
    private const int MaxCredentialAttempts = 3;



    private readonly IApprovalPrompt prompt;

    private readonly IApproverVerification verification;

    /// <summary>
    /// Maps a user uid to that user's effective permissions; it is used for both the approver check
    /// and the directory filter.
    /// </summary>
    private readonly Func<Guid, EffectivePermissionSet> resolve;

    /// <summary>
    /// Supplies the mode and self-approval setting for each operation; it is looked up once per
    /// request.
    /// </summary>
    private readonly Func<ApprovableOperation, ApprovalPolicy> policyFor;

    private readonly IAuditWriter audit;

    /// <summary>
    /// Branch and register uids are stamped onto every audit event this broker writes.
    /// </summary>
    private readonly Guid branchUid;

    private readonly Guid? registerUid;

    /// <summary>
    /// When null, the credential prompt gets the request without an approver list or requester
    /// name.
    /// </summary>
    private readonly ISignInDirectory? directory;

    private readonly IScheduler? scheduler;

    /// <summary>
    /// When null, Remember does nothing, so grants are audited but not recorded.
    /// </summary>
    private readonly ApprovalGrants? grants;





    /// <summary>
    /// The first five collaborators are required and null-checked. The last three are optional, and
    /// each feature is skipped when its value is null.
    /// </summary>
    public ApprovalBroker(

        IApprovalPrompt prompt,

        IApproverVerification verification,

        Func<Guid, EffectivePermissionSet> resolve,

        Func<ApprovableOperation, ApprovalPolicy> policyFor,

        IAuditWriter audit,

        Guid branchUid,

        Guid? registerUid,

        ISignInDirectory? directory = null,

        IScheduler? scheduler = null,

        ApprovalGrants? grants = null)

    {

        ArgumentNullException.ThrowIfNull(prompt);

        ArgumentNullException.ThrowIfNull(verification);

        ArgumentNullException.ThrowIfNull(resolve);

        ArgumentNullException.ThrowIfNull(policyFor);

        ArgumentNullException.ThrowIfNull(audit);



        this.prompt = prompt;

        this.verification = verification;

        this.resolve = resolve;

        this.policyFor = policyFor;

        this.audit = audit;

        this.branchUid = branchUid;

        this.registerUid = registerUid;

        this.directory = directory;

        this.scheduler = scheduler;

        this.grants = grants;

    }



    /// <inheritdoc />

    public async Task<ApprovalOutcome> RequestAsync(

        UserActor requester,

        ApprovalRequest request,

        CancellationToken cancellationToken = default)

    {

        ArgumentNullException.ThrowIfNull(requester);



        var policy = policyFor(request.Operation);



        // The requester must hold the permission under whose authority the
        // operation is reached.

        if (!requester.Permissions.Has(request.RequesterPermission))

        {

            // The denial is audited with no approver, because nobody has been asked yet.
            await DenyAsync(requester, request, approverUid: null, cancellationToken).ConfigureAwait(false);

            return new ApprovalOutcome(ApprovalVerdict.RefusedRequesterLacksPermission);

        }



        // Modes not listed here, and RequireAboveThreshold when the figure is over the requester's
        // ceiling, fall through to the self-approval and credential paths below.
        switch (policy.Mode)

        {

            case ApprovalMode.AlwaysDeny:

                await DenyAsync(requester, request, approverUid: null, cancellationToken).ConfigureAwait(false);

                return new ApprovalOutcome(ApprovalVerdict.RefusedUnavailable);



            // The grant is remembered under the requester's own uid, and no audit entry is written
            // on this path.
            case ApprovalMode.AlwaysAllow:

                Remember(requester, request, requester.UserUid);

                return new ApprovalOutcome(ApprovalVerdict.Approved);



            // The check uses the requester's limit for RequesterPermission, not
            // ApproverPermission. A figure of zero or below never matches, so such requests fall
            // through to approval.
            case ApprovalMode.RequireAboveThreshold when WithinOwnCeiling(requester, request):

                Remember(requester, request, requester.UserUid);

                return new ApprovalOutcome(ApprovalVerdict.Approved);

        }



        // Self-approval: the person at the keyboard is the authoriser, which
        // the policy must allow and their own approval ceiling must cover.

        if (policy.SelfApprovalAllowed && HoldsApprovalThemselves(requester, request))

        {

            // The copy with OwnAuthority set replaces the request, so the prompts and the grant
            // below all receive it.
            var self = request with { OwnAuthority = true };
            request = self;

            if (request.OffersMinimumAlternative)
            {
                // This is a three-way choice. Authorised grants, SellAtMinimum audits the
                // alternative, and any other answer cancels without an audit entry.
                var decision = await prompt.ConfirmWithAlternativeAsync(
                    request,
                    cancellationToken).ConfigureAwait(false);
                if (decision == ApprovalConfirmation.Authorised)
                {
                    await GrantAsync(
                        requester,
                        request,
                        requester.UserUid,
                        cancellationToken).ConfigureAwait(false);
                    return new ApprovalOutcome(
                        ApprovalVerdict.Approved,
                        requester.UserUid);
                }

                if (decision != ApprovalConfirmation.SellAtMinimum)
                {
                    return new ApprovalOutcome(ApprovalVerdict.Cancelled);
                }

                await AlternativeAsync(
                    requester,
                    request,
                    cancellationToken).ConfigureAwait(false);
                return new ApprovalOutcome(ApprovalVerdict.AlternativeChosen);
            }

            // Without an alternative on offer, self-approval is a plain yes/no confirmation, and a
            // refusal cancels without an audit entry.
            if (!await prompt.ConfirmAsync(request, cancellationToken).ConfigureAwait(false))

            {

                return new ApprovalOutcome(ApprovalVerdict.Cancelled);

            }



            await GrantAsync(requester, request, requester.UserUid, cancellationToken).ConfigureAwait(false);

            return new ApprovalOutcome(ApprovalVerdict.Approved, requester.UserUid);

        }



        // Above the ceiling, only an authorising identity lets the operation
        // proceed.

        if (directory is not null)

        {

            // Replaces the request with one carrying the eligible approvers and the requester's
            // name before the credential prompt is shown.
            request = await WithApproversAsync(

                directory, requester, request, policy).ConfigureAwait(false);

        }



        // A null credential, here or from RetryAsync, ends the loop below with Cancelled.
        ApprovalCredential? credential = await prompt.RequestAsync(
            request, cancellationToken).ConfigureAwait(false);

        // Counts only credentials that failed to identify anyone. Every other branch of the loop
        // returns.
        int attempts = 0;

        while (true)

        {

            if (credential is not ApprovalCredential presented)
            {
                return new ApprovalOutcome(ApprovalVerdict.Cancelled);
            }

            if (presented.Method == ApprovalMethod.SellAtMinimum)
            {
                // The alternative was not offered for this request, so choosing it is audited as a
                // denial but reported as Cancelled.
                if (!request.OffersMinimumAlternative)
                {
                    await DenyAsync(
                        requester,
                        request,
                        approverUid: null,
                        cancellationToken).ConfigureAwait(false);
                    return new ApprovalOutcome(ApprovalVerdict.Cancelled);
                }

                await AlternativeAsync(
                    requester,
                    request,
                    cancellationToken).ConfigureAwait(false);
                return new ApprovalOutcome(ApprovalVerdict.AlternativeChosen);
            }

            Guid? identified = await verification.IdentifyAsync(
                presented, cancellationToken).ConfigureAwait(false);



            if (identified is not Guid approverUid)

            {
                // Example: with CanRetry true, the first and second failures re-prompt, and the
                // third makes attempts 3 and cancels. So at most three credentials are tried, and
                // none of the failures is audited.
                attempts++;
                if (!prompt.CanRetry
                    || attempts >= MaxCredentialAttempts)
                {
                    return new ApprovalOutcome(ApprovalVerdict.Cancelled);
                }

                credential = await prompt.RetryAsync(
                    request, cancellationToken).ConfigureAwait(false);

                continue;

            }



            // The requester can present their own credential here even when the self-approval path
            // above was skipped, so the policy is checked again against the identified uid.
            if (approverUid == requester.UserUid && !policy.SelfApprovalAllowed)

            {

                await DenyAsync(requester, request, approverUid, cancellationToken).ConfigureAwait(false);

                return new ApprovalOutcome(ApprovalVerdict.RefusedSelfApproval);

            }



            // The approver's permissions are resolved afresh by uid, independent of the
            // requester's.
            EffectivePermissionSet approverCeiling = resolve(approverUid);



            if (!approverCeiling.Has(request.ApproverPermission))

            {

                await DenyAsync(requester, request, approverUid, cancellationToken).ConfigureAwait(false);

                return new ApprovalOutcome(ApprovalVerdict.RefusedApproverLacksPermission);

            }



            // A figure of zero or below skips the ceiling check, as in HoldsApprovalThemselves and
            // the directory filter.
            if (request.RequestedScaledUnits > 0L

                && !approverCeiling.LimitFor(request.ApproverPermission)

                    .Permits(request.RequestedScaledUnits))

            {

                await DenyAsync(requester, request, approverUid, cancellationToken).ConfigureAwait(false);

                return new ApprovalOutcome(

                    ApprovalVerdict.RefusedApproverLimitTooLow);

            }



            await GrantAsync(requester, request, approverUid, cancellationToken).ConfigureAwait(false);

            return new ApprovalOutcome(ApprovalVerdict.Approved, approverUid);

        }

    }



    /// <summary>
    /// Fills the request's <c>Approvers</c> from the directory - everyone who
    /// has a credential on file, the permission and a ceiling covering the
    /// requested figure, minus the requester unless the setting allows
    /// self-approval - and names the requester.
    /// </summary>
    private async Task<ApprovalRequest> WithApproversAsync(
        ISignInDirectory source,
        UserActor requester,
        ApprovalRequest request,
        ApprovalPolicy policy)
    {
        // The filters mirror the checks applied to an identified approver, with the extra rule
        // that a candidate needs a password on file. RequesterName is looked up across all
        // candidates and is empty when the requester is not listed.
        ApprovalRequest Fill()
        {
            IReadOnlyList<SignInCandidate> candidates = source.Candidates();
            var approvers = new List<SignInCandidate>();
            foreach (SignInCandidate candidate in candidates)
            {
                if (!candidate.HasPassword)
                {
                    continue;
                }

                if (candidate.Uid == requester.UserUid && !policy.SelfApprovalAllowed)
                {
                    continue;
                }

                EffectivePermissionSet permissions = resolve(candidate.Uid);
                if (!permissions.Has(request.ApproverPermission))
                {
                    continue;
                }

                if (request.RequestedScaledUnits > 0L
                    && !permissions.LimitFor(request.ApproverPermission)
                        .Permits(request.RequestedScaledUnits))
                {
                    continue;
                }

                approvers.Add(candidate);
            }

            return request with
            {
                Approvers = approvers,
                RequesterName = candidates
                    .FirstOrDefault(candidate => candidate.Uid == requester.UserUid)
                    ?.DisplayName ?? string.Empty,
            };
        }

        if (scheduler is null)
        {
            return Fill();
        }

        // The scheduler receives Fill already wrapped in a completed task and a default token, so
        // the caller's cancellation is not passed on.
        return await scheduler.Run(
            _ => Task.FromResult(Fill()),
            default(CancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the requester lacks ApproverPermission. For a positive figure, it also
    /// returns false when their permission set does not implement IPermissionLimits.
    /// </summary>
    private static bool HoldsApprovalThemselves(
        UserActor requester, ApprovalRequest request)
    {
        if (!requester.Permissions.Has(request.ApproverPermission))
        {
            return false;
        }

        // Without a requested figure there is nothing for the ceiling to judge.
        if (request.RequestedScaledUnits <= 0L)
        {
            return true;
        }

        IPermissionLimits? held = requester.Permissions as IPermissionLimits;
        return held is not null
            && held.LimitFor(request.ApproverPermission)
                .Permits(request.RequestedScaledUnits);
    }

    /// <summary>
    /// Judges the requester's ceiling for RequesterPermission. When the permission set exposes no
    /// limits, it falls back to PermissionLimit.NotHeld.
    /// </summary>
    private static bool WithinOwnCeiling(
        UserActor requester, ApprovalRequest request)
    {
        if (request.RequestedScaledUnits <= 0L)
        {
            return false;
        }

        IPermissionLimits? held = requester.Permissions as IPermissionLimits;
        PermissionLimit ceiling = held?.LimitFor(request.RequesterPermission)
            ?? PermissionLimit.NotHeld;
        return ceiling.Permits(request.RequestedScaledUnits);
    }

    /// <summary>
    /// Writes the grant to the audit log, naming the authorising account,
    /// then remembers the grant.
    /// </summary>
    private async Task GrantAsync(
        UserActor requester,
        ApprovalRequest request,
        Guid approver,
        CancellationToken cancellationToken)
    {
        await WriteAsync(
            AuditAction.ApprovalGranted,
            requester,
            request,
            approver,
            cancellationToken).ConfigureAwait(false);
        Remember(requester, request, approver);
    }

    /// <summary>
    /// A grant is recorded only when both the grants store and the request's GrantScope are
    /// present. Requests without a scope leave no reusable grant.
    /// </summary>
    private void Remember(
        UserActor requester, ApprovalRequest request, Guid approver)
    {
        if (grants is not null && request.GrantScope is { } scope)
        {
            grants.Record(
                requester.UserUid, request.Operation, scope,
                approver, request.RequestedScaledUnits);
        }
    }

    private Task DenyAsync(
        UserActor requester,
        ApprovalRequest request,
        Guid? approverUid,
        CancellationToken cancellationToken)
    {
        return WriteAsync(
            AuditAction.ApprovalDenied,
            requester,
            request,
            approverUid,
            cancellationToken);
    }

    private Task AlternativeAsync(
        UserActor requester,
        ApprovalRequest request,
        CancellationToken cancellationToken)
    {
        return WriteAsync(
            AuditAction.ApprovalAlternativeChosen,
            requester,
            request,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Reason is a semicolon-separated key=value list built with invariant formatting, so numbers
    /// do not vary with the current culture. The online state is always written as Unknown.
    /// </summary>
    private Task WriteAsync(
        AuditAction action,
        UserActor requester,
        ApprovalRequest request,
        Guid? approverUid,
        CancellationToken cancellationToken)
    {
        return audit.WriteAsync(
            new AuditEvent
            {
                Action = action,
                EntityType = AuditEntityType.ApprovalRequest,
                ActorUid = requester.UserUid,
                ApproverUid = approverUid,
                BeforeValue = Describe(request.OriginalAmount),
                AfterValue = Describe(request.ProposedAmount),
                Reason =
                    FormattableString.Invariant(
                        $"operation={request.Operation};permission={request.ApproverPermission.Name};requested_e4={request.RequestedScaledUnits};subject={request.SubjectDescription}") +
                    MinimumPriceDetail(action, request),
                BranchUid = branchUid,
                RegisterUid = registerUid,
                OnlineState = AuditOnlineState.Unknown,
            },
            cancellationToken);
    }

    /// <summary>
    /// The minimum-price alternative and its facts travel in the audit detail
    /// string; semicolons inside the facts are replaced so the delimiter stays
    /// unambiguous.
    /// </summary>
    private static string MinimumPriceDetail(
        AuditAction action, ApprovalRequest request)
    {
        // Without an offered alternative nothing is appended, so Reason ends at the subject entry.
        if (!request.OffersMinimumAlternative)
        {
            return string.Empty;
        }

        // Facts are joined with '|', and semicolons inside them become commas. Example: facts
        // "a;b" and "c" give "facts=a,b|c".
        string facts = string.Join(
            '|',
            System.Linq.Enumerable.Select(
                request.Facts,
                fact => fact.Value.Replace(';', ',')));
        // Only the alternative-chosen entry records the alternative as taken; grants and denials on the
        // same request record "none".
        string key = action == AuditAction.ApprovalAlternativeChosen
            ? "sell_at_minimum" : "none";
        return FormattableString.Invariant($";alternative={key};facts={facts}");
    }

    /// <summary>
    /// A missing amount is written as AuditValue.Absent rather than as a zero value.
    /// </summary>
    private static AuditValue Describe(Money? amount) =>
        amount is { } money ? AuditValue.FromMoney(money) : AuditValue.Absent;

}
