namespace TalroVia.Application.Security;

/// <summary>
/// One labelled fact the approval prompt shows so the approver sees exactly what the approval
/// would authorize — the resulting price and the margin it leaves, or the same for a line
/// discount, and any other figure an operation's authorization carries.
/// </summary>
/// <remarks>
/// The resulting price is the security fact of a price override (discount
/// fraud is priced, not guessed): the approver shown only "override needed" could approve a
/// discount that loses money, so the facts carry the loss and the prompt writes it plainly. The
/// list is built where the authorization is known; the UI only renders it, so an operation having
/// no priced effect (giving a credit refund) simply shows no facts.
/// </remarks>
public readonly record struct ApprovalFact(string Label, string Value, bool IsHighlighted = false);

/// <summary>
/// What a manager is asked to authorize, handed to the surface so its prompt can render it:
/// the operation, the right it resolved (so the prompt words it and can refuse a manager who
/// lacks it — authorization is exact, never escalating), and the amounts when there are any.
/// </summary>
/// <remarks>
/// Only the magnitudes cross the layer boundary — never a recorded amount or a tax figure:
/// the operation, the permissions, a quantity, the
/// original and proposed amounts of an override, and a description of the subject. Money is
/// the domain's exact value (integer minor units), carried presentation-agnostically.
/// </remarks>
public readonly record struct ApprovalRequest(
    ApprovableOperation Operation,
    PermissionKey RequesterPermission,
    PermissionKey ApproverPermission,
    long RequestedScaledUnits,
    TalroVia.Core.Monetary.Money? OriginalAmount,
    TalroVia.Core.Monetary.Money? ProposedAmount,
    string SubjectDescription)
{
    /// <summary>
    /// The backing fields stay nullable because a default-constructed struct skips every
    /// initializer; the getters below turn a null into an empty value so readers never see null
    /// (except Approvers).
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? promptValues;
    private readonly IReadOnlyList<SignInCandidate>? approvers;
    private readonly string? requesterName;
    private readonly IReadOnlyList<ApprovalFact>? facts;

    /// <summary>
    /// One shared empty dictionary serves every request with no prompt values, so the getter
    /// allocates nothing.
    /// </summary>
    private static IReadOnlyDictionary<string, string> EmptyValues { get; } = new Dictionary<string, string>();

    /// <summary>A free-text value a prompt captured, carried off-record for the approval.</summary>
    public IReadOnlyDictionary<string, string> PromptValues
    {
        // A request built as default or without an init for PromptValues reads as empty, never
        // null.
        get => promptValues ?? EmptyValues;
        init => promptValues = value;
    }

    /// <summary>The labelled facts the approval prompt renders so the approver sees exactly what the approval would authorize.</summary>
    public IReadOnlyList<ApprovalFact> Facts
    {
        // Same rule as PromptValues: no facts set means an empty list, which the prompt renders as
        // nothing to show.
        get => facts ?? Array.Empty<ApprovalFact>();
        init => facts = value;
    }

    /// <summary>Whether the prompt may offer the confirm-only alternative the operation's policy allows when the approver lacks the right.</summary>
    public bool OffersMinimumAlternative { get; init; }

    /// <summary>
    /// Whether the protected action is one the person who asked for it may authorize on their
    /// own, per the operation's policy. When it is, the prompt asks for the protected people's
    /// credentials but reports a self-approved attempt back as the requester's (the domain then
    /// writes the requester, for the durable record and for the manager rate cap alike).
    /// </summary>
    public bool OwnAuthority { get; init; }

    /// <summary>
    /// The thing the authorization may be spent on, when its trusted originating action is one
    /// specific common object — the buyer a credit sale is on, the supplier evidence a price is
    /// recorded against — so the prompt writes the object and never offers to spend an approval
    /// somewhere else. Absent when the operation is not scoped to an object (writing off a stock
    /// loss), in which case the memory is the sheet of purpose, workstation and period alone.
    /// </summary>
    public ApprovalGrantScope? GrantScope { get; init; }

    /// <summary>
    /// The people whose PIN or password may answer the prompt — the operation's approvers
    /// (admin, and the supervisor where the matrix trusts them) — so the prompt can swap
    /// among the protected people signed in at this shared register rather than type a
    /// username (one shared login, changed often, is unattributable).
    /// Without it the request falls back on the current user's own signed-in roles.
    /// </summary>
    public IReadOnlyList<SignInCandidate>? Approvers
    {
        // Unlike the other members, null passes through here: a null list is how a caller tells
        // that no approvers were given and the request falls back on the current user's roles.
        get => approvers;
        init => approvers = value;
    }

    /// <summary>
    /// The person who needs the approval — named on the prompt ("needs manager approval
    /// from Daniel") and used to reject the requester supplying their own credential.
    /// </summary>
    public string RequesterName
    {
        // A missing requester reads as the empty string, so any comparison against an approver's
        // name still runs without a null check.
        get => requesterName ?? string.Empty;
        init => requesterName = value;
    }
}
