using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One column of the product import file.
/// </summary>
/// <param name="Name">The column's header, which is how the file is read.</param>
/// <param name="Ordinal">The column's zero-based position, used to pick a cell out of a row that has been read into a list.</param>
/// <param name="Kind">How the cell's text becomes a value.</param>
/// <param name="Required">Whether the column must be present in the header row.</param>
/// <param name="Gate">Which edition column group the column belongs to.</param>
/// <param name="Feature">The named entitlement behind <paramref name="Gate"/>.</param>
/// <param name="Group">Which of the file's bands the column sits in.</param>
/// <param name="DefaultToken">The default cell offered for the column; <see langword="null"/> when there is none.</param>
/// <param name="Fixable">Whether a row with this column's problem can be rescued with the default, or is simply left out.</param>
[EditionFeature(TalroVia.Core.Editions.Feature.Import)]
public sealed record ProductImportColumn(
    string Name,
    int Ordinal,
    ProductImportColumnKind Kind,
    bool Required,
    ImportColumnGate Gate,
    Feature? Feature,
    ProductImportColumnGroup Group,
    string? DefaultToken,
    bool Fixable)
{
    /// <summary>
    /// Availability depends on Gate alone; Feature only names the entitlement and is not consulted
    /// here.
    /// </summary>
    public bool IsAvailableIn(ImportEditionView view) => view.Allows(Gate);
}
