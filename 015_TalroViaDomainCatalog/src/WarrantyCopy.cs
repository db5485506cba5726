namespace TalroVia.Domain.Catalog;

/// <summary>
/// The warranty a product was sold with — what goes on the line.
/// </summary>
/// <param name="Kind">The kind of cover copied.</param>
/// <param name="Name">The cover's name; empty for a copy derived from legacy months.</param>
/// <param name="Length">The cover's length, in <paramref name="Unit"/>.</param>
/// <param name="Unit">The unit <paramref name="Length"/> is counted in.</param>
/// <param name="StartRule">How the cover's start is decided.</param>
/// <param name="StartsOn">The sale day for a <c>FromSale</c> cover; <c>null</c> otherwise.</param>
/// <param name="Ends">An explicit end date; <c>null</c> leaves the end to be computed from
/// <paramref name="StartsOn"/>.</param>
public sealed record WarrantyCopy(
    WarrantyCoverKind Kind,
    string Name,
    int Length,
    WarrantyUnit Unit,
    WarrantyStartRule StartRule,
    DateOnly? StartsOn,
    DateOnly? Ends = null)
{
    public const string BrandKey = "@brand";

    /// <summary>
    /// The cover's end: <see cref="Ends"/> when given, otherwise computed from <see cref="StartsOn"/>;
    /// <c>null</c> when neither is known.
    /// </summary>
    public DateOnly? EndsOn => Ends ?? (StartsOn is { } start
        ? WarrantyCalculation.EndOf(new WarrantyCover(Kind, Name, Length, Unit, StartRule), start, start)
        : null);

    /// <summary>
    /// <c>true</c> when this copy is carried rather than counted: its end was fixed before the sale
    /// (the rest of a cover the item came with), so it has an explicit <see cref="Ends"/> and no start.
    /// </summary>
    public bool IsCarried => Ends is not null && StartsOn is null;

    /// <summary><c>true</c> when this copy has no name — as a copy derived from legacy months has.</summary>
    public bool IsLegacy => Name.Length == 0;

    /// <summary>
    /// <c>true</c> when <paramref name="name"/>, trimmed, is the reserved <see cref="BrandKey"/>.
    /// </summary>
    public static bool IsBrandKey(string? name)
        => string.Equals(name?.Trim(), BrandKey, StringComparison.Ordinal);

    /// <summary>
    /// What a sale leaves frozen for its lines: one copy per cover, in the covers' order, with the
    /// name trimmed and a <c>FromSale</c> cover starting on <paramref name="saleDay"/>.
    /// </summary>
    public static IReadOnlyList<WarrantyCopy> Take(
        IEnumerable<WarrantyCover> covers,
        DateOnly saleDay)
    {
        ArgumentNullException.ThrowIfNull(covers);

        // The copies are materialised immediately, so later changes to the covers do not affect
        // what the sale froze.
        return [.. covers.Select(cover => new WarrantyCopy(
            Kind: cover.Kind,
            Name: cover.Name.Trim(),
            Length: cover.Length,
            Unit: cover.Unit,
            StartRule: cover.StartRule,
            StartsOn: cover.StartRule == WarrantyStartRule.FromSale ? saleDay : null))];
    }

    /// <summary>
    /// The warranty a line carries. A line sold with a serialised copy reads it back; one sold without
    /// is derived from <paramref name="warrantyMonths"/> at its sale day.
    /// </summary>
    public static SoldWarranty OfSaleLine(string? warrantyJson, int? warrantyMonths, DateOnly saleDay)
        => !string.IsNullOrWhiteSpace(warrantyJson)
            ? WarrantyCopyJson.Read(warrantyJson!)
            : new SoldWarranty(FromLegacyMonths(saleDay, warrantyMonths), string.Empty);

    /// <summary>
    /// The legacy months-only sale as a single brand cover of <paramref name="warrantyMonths"/> months
    /// from <paramref name="saleDay"/>; empty when there are no months.
    /// </summary>
    public static IReadOnlyList<WarrantyCopy> FromLegacyMonths(DateOnly saleDay, int? warrantyMonths)
        => warrantyMonths is not > 0 or null
            ? Array.Empty<WarrantyCopy>()
            : new[] { new WarrantyCopy(WarrantyCoverKind.Brand, string.Empty, warrantyMonths.Value, WarrantyUnit.Month, WarrantyStartRule.FromSale, saleDay) };
}
