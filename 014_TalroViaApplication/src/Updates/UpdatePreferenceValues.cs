namespace TalroVia.Application.Updates;

/// <summary>
/// The machine-level update preferences, in one value because they are read and written together.
/// </summary>
/// <param name="AutoCheck">
/// Whether the register phones the update host for itself.  Defaults on.
/// </param>
/// <param name="LastCheckedUtc">When the last check ran, whatever it concluded; absence means this
/// machine has never checked.</param>
/// <param name="RemindAfterUtc">
/// Do not advise again before this instant.
/// </param>
/// <param name="SkippedVersion">
/// A version this machine has declined.
/// </param>
public sealed record UpdatePreferenceValues(
    bool AutoCheck = true,
    DateTimeOffset? LastCheckedUtc = null,
    DateTimeOffset? RemindAfterUtc = null,
    ReleaseVersion? SkippedVersion = null);
