namespace TalroVia.Application.Security;

using TalroVia.Core.Editions;

/// <summary>
/// One doer-and-approver pair inside a limited permission line. The doer
/// half is one or more capability keys (<see cref="DoerKeys"/>); the
/// approver half (<see cref="ApproverKey"/>) is the key whose limit decides
/// who may approve above the doer's limit.
/// </summary>
[EditionFeature(Feature.RoleManagement)]
public sealed record LimitedPermissionPair(
    PermissionLimitKind Kind,
    IReadOnlyList<PermissionKey> DoerKeys,
    PermissionKey ApproverKey,
    PermissionThresholdUnit Unit)
{
    /// <summary>
    /// The approver key always comes last, after every doer key in their given order; a key in both
    /// halves appears twice.
    /// </summary>
    public IEnumerable<PermissionKey> AllKeys => DoerKeys.Append(ApproverKey);
}
