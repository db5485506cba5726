/*
 * Immutable record of the company's identity. The legal name and address parts default to empty
 * strings, while the trading name, contact details, sector, description and logo are nullable and
 * stay null when unset.
 */
namespace TalroVia.Application.Settings;

/// <summary>Company trading identity at business scope.</summary>
public sealed record BusinessProfile {
    public string  LegalName      { get; init; } = string.Empty;

    public string? TradingName    { get; init; }

    public string  Address        { get; init; } = string.Empty;

    public string  City           { get; init; } = string.Empty;

    public string  Province       { get; init; } = string.Empty;

    public string  Country        { get; init; } = string.Empty;

    public string? Phone          { get; init; }

    public string? Email          { get; init; }

    public string? Website        { get; init; }

    public string? Sector         { get; init; }

    public string? Description    { get; init; }

    /// <summary>
    /// Raw image bytes. LogoMediaType is set separately, and nothing in this record checks that the
    /// two agree.
    /// </summary>
    public byte[]? Logo           { get; init; }

    public string? LogoMediaType  { get; init; }
}
