using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// A configuration page's own description of an addressable setting. The
/// registry is derived from these at the page layer; no hand-maintained
/// per-feature list edits elsewhere.
/// </summary>
public sealed record SettingSpec(
    string Id,
    ResourceKey Label,
    ResourceKey? Explanation,
    string? TabKey = null,
    ResourceKey? Synonyms = null,
    PermissionKey? Permission = null,
    Feature? Feature = null,
    bool ThisComputer = false)
{
    /// <summary>
    /// The capability that alters what the setting controls. Saving a setting
    /// is a configuration mutation on every page, declared or not.
    /// </summary>
    public PermissionKey RequiredPermission => Permission ?? Permissions.SettingsManage;
}
