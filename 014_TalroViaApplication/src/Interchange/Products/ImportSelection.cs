using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// What a checked plan writes in one mode: the write units, the taxonomy they add, and what is
/// left out, skipped as a duplicate, or written with a default.
/// </summary>
/// <param name="Mode">The mode the selection was made in.</param>
/// <param name="CreateNewTaxonomy">Whether names the shop lacks are created.</param>
/// <param name="Refusal">Why the whole file is refused; <see cref="ImportRefusal.None"/> when it is not.</param>
/// <param name="IsRefused">
/// Whether nothing may be written: the file is refused, or an all-or-nothing import found a row
/// that still has a problem.
/// </param>
/// <param name="WriteUnits">The products to write, each with its continuations.</param>
/// <param name="Taxonomy">The categories, brands, attributes and values the write units add.</param>
/// <param name="LeftOut">The rows left out, continuations included.</param>
/// <param name="Duplicates">The rows naming a product already held.</param>
/// <param name="Substitutions">The cells written with a default instead of what was typed.</param>
/// <param name="DefaultedLines">The lines of the write units that carry a substitution.</param>
/// <param name="Completions">What duplicate rows offer the products the shop already holds.</param>
/// <param name="AlreadyHerePictures">The pictures duplicate rows name for products the shop already holds, one per product.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record ImportSelection(
    ProductImportMode Mode,
    bool CreateNewTaxonomy,
    ImportRefusal Refusal,
    bool IsRefused,
    IReadOnlyList<ImportWriteUnit> WriteUnits,
    NewTaxonomy Taxonomy,
    IReadOnlyList<ImportLeftOut> LeftOut,
    IReadOnlyList<ImportDuplicate> Duplicates,
    IReadOnlyList<ImportSubstitution> Substitutions,
    IReadOnlyList<int> DefaultedLines,
    IReadOnlyList<ImportCompletion>? Completions = null,
    IReadOnlyList<ImportPictureTarget>? AlreadyHerePictures = null)
{
    /// <summary>What duplicate rows offer existing products; empty when none was given.</summary>
    public IReadOnlyList<ImportCompletion> Completions { get; init; } = Completions ?? [];

    /// <summary>The pictures for products already held; empty when none was given.</summary>
    public IReadOnlyList<ImportPictureTarget> AlreadyHerePictures { get; init; } = AlreadyHerePictures ?? [];

    /// <summary>
    /// Further rows naming a picture for a product another row already gives one; the product gets
    /// only the first.
    /// </summary>
    public IReadOnlyList<ImportPictureTarget> RepeatedPictures { get; init; } = [];

    /// <summary>The same selection without the completions, for a caller that only creates products.</summary>
    public ImportSelection WithoutCompletions() => this with { Completions = [] };

    /// <summary>
    /// The same selection with the write units of <paramref name="lines"/> marked incomplete, so
    /// the products they make are flagged as missing data.
    /// </summary>
    public ImportSelection WithIncomplete(IReadOnlySet<int> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        return this with
        {
            WriteUnits = [.. WriteUnits.Select(unit => lines.Contains(unit.Line) ? unit with { IsIncomplete = true } : unit)],
        };
    }

    /// <summary>How many products are written.</summary>
    public int ProductCount => WriteUnits.Count;

    /// <summary>How many rows are left out, continuations included.</summary>
    public int LeftOutRowCount => LeftOut.Count;

    /// <summary>How many rows name a product already held.</summary>
    public int DuplicateCount => Duplicates.Count;

    /// <summary>How many written products carry at least one default.</summary>
    public int DefaultedProductCount => DefaultedLines.Count;

    /// <summary>How many cells were written with a default.</summary>
    public int SubstitutedCellCount => Substitutions.Count;

    /// <summary>How many of those cells were a unit, of the product or of a pack.</summary>
    public int UnitSubstitutionCount => Substitutions.Count(substitution =>
        substitution.Column is ProductImportColumnNames.Unit or ProductImportColumnNames.PackUnit);
}
