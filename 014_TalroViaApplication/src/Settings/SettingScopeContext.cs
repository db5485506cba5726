namespace TalroVia.Application.Settings;

/// <summary>
/// The scopes a setting may be stored at and the identity a stored row is keyed by.
/// <para>
/// A <c>null</c> user before sign-in is the normal case, not an error.
/// </para>
/// </summary>
public readonly record struct SettingScopeContext(Guid BranchUid, Guid? RegisterUid, Guid? UserUid)
{
    /// <summary>The identity a stored row is keyed by at <paramref name="scope"/>, or null for a scope that has no identity yet.</summary>
    public Guid? UidFor(SettingScope scope) => scope switch
    {
        SettingScope.Business => Guid.Empty,
        SettingScope.Branch => BranchUid,
        SettingScope.Register => RegisterUid,
        SettingScope.User => UserUid,
        _ => null,
    };
}
