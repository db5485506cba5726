/*
 * Immutable record describing one branch: a required identifier and name, text details that
 * default to empty strings rather than null, and active and archived flags.
 */
namespace TalroVia.Application.Settings;

/// <summary>
/// A store location.
/// </summary>
public sealed record Branch {
    public required Guid   Uid          { get; init; }

    public required string Name         { get; init; }

    /// <summary>
    /// Optional text fields start as an empty string, so readers need no null checks.
    /// </summary>
    public string  Code         { get; init; } = string.Empty;

    public string  Address      { get; init; } = string.Empty;

    public string  City         { get; init; } = string.Empty;

    public string  Province     { get; init; } = string.Empty;

    public string  Phone        { get; init; } = string.Empty;

    public string  TimeZoneId   { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a branch built without it counts as active.
    /// </summary>
    public bool    IsActive     { get; init; } = true;

    public bool    IsArchived   { get; init; }
}
