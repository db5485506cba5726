namespace TalroVia.Application.Security;

/// <summary>
/// One permission as the catalog declares it: its key, the screen it sits under, and whether a grant
/// of it carries a limit.
/// </summary>
public sealed record PermissionDefinition(
    PermissionKey Key,
    PermissionGroup Group,
    PermissionThresholdUnit ThresholdUnit)
{
    /// <summary>Whether a grant of this permission carries a threshold at all.</summary>
    public bool BearsThreshold => ThresholdUnit != PermissionThresholdUnit.None;
}
