using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The opaque identity of one report, compared without regard to case.
/// </summary>
[EditionFeature(Feature.Reports)]
public readonly record struct ReportId(string Value)
{
    /// <param name="requirementId">A twin concept id such as "sales-purchase-by-customer".</param>
    public static ReportId For(string requirementId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requirementId);
        // Stored trimmed and lower-case, so " Sales-X " becomes "sales-x".
        return new ReportId(requirementId.Trim().ToLowerInvariant());
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);

    /// <summary>
    /// A default struct has a null Value; treating null as empty makes it equal to an id built from
    /// an empty string.
    /// </summary>
    public bool Equals(ReportId other) => StringComparer.OrdinalIgnoreCase.Equals(Value ?? string.Empty, other.Value ?? string.Empty);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);

    public override string ToString() => Value ?? string.Empty;
}
