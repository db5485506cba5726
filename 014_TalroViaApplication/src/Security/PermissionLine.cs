namespace TalroVia.Application.Security;

using TalroVia.Core.Editions;

/// <summary>
/// One permission line a role permission matrix walks — a menu item
/// carrying a plain switch (<see cref="PermissionLimitKind.None"/>) or a
/// limited permission family.
/// </summary>
/// <param name="Keys">
/// Every <see cref="PermissionKey"/> the line governs.
/// </param>
/// <param name="Limit">The line's limit family.</param>
/// <param name="CanRank">The line's rank for the "can" state.</param>
/// <param name="CannotRank">The line's rank for the "cannot" state.</param>
[EditionFeature(Feature.RoleManagement)]
public sealed record PermissionLine(
    string Id,
    PermissionMenu Menu,
    IReadOnlyList<PermissionKey> Keys,
    PermissionLimitKind Limit,
    int CanRank,
    int CannotRank)
{
    /// <summary>
    /// The limited pair for this line's <see cref="Limit"/>, as given by
    /// <see cref="PermissionLabelMap.PairFor"/>.
    /// </summary>
    public LimitedPermissionPair Pair => PermissionLabelMap.PairFor(Limit);
}
