using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Application.Security;

/// <summary>The single place a stored approval token maps to an <see cref="ApprovalMode"/>.</summary>
/// <remarks>One copy, so that the same stored token cannot mean two different things on two adjacent screens.</remarks>
public static class ApprovalModes
{
    /// <summary>
    /// These strings are what is stored in settings, so renaming one makes saved values fall
    /// through to the fallback in Parse.
    /// </summary>
    public const string AlwaysAllowToken = "always_allow";
    public const string AboveThresholdToken = "require_above_threshold";
    public const string AlwaysRequireToken = "always_require";
    public const string AlwaysDenyToken = "always_deny";

    /// <summary>
    /// Null, an empty string, different casing and any other unknown text all fall through to the
    /// caller's fallback; matching is exact and ordinal.
    /// </summary>
    public static ApprovalMode Parse(string? token, ApprovalMode whenUnrecognised) => token switch
    {
        AlwaysAllowToken => ApprovalMode.AlwaysAllow,
        AboveThresholdToken => ApprovalMode.RequireAboveThreshold,
        AlwaysRequireToken => ApprovalMode.AlwaysRequire,
        AlwaysDenyToken => ApprovalMode.AlwaysDeny,
        _ => whenUnrecognised,
    };

    /// <summary>What to write to <c>business_config</c> for this mode. The inverse of <see cref="Parse"/> for every value either can produce.</summary>
    public static string TokenOf(ApprovalMode mode) => mode switch
    {
        ApprovalMode.AlwaysAllow => AlwaysAllowToken,
        ApprovalMode.RequireAboveThreshold => AboveThresholdToken,
        ApprovalMode.AlwaysRequire => AlwaysRequireToken,
        ApprovalMode.AlwaysDeny => AlwaysDenyToken,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "That approval mode has no stored token, so it cannot be saved. SEC-APR-010 names exactly four."),
    };
}
