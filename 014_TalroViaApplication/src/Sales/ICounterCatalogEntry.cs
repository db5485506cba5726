using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Read and write access to the catalogue from the till, for when a barcode is not in it.
/// </summary>
public interface ICounterCatalogEntry
{
    /// <summary>
    /// The permitted base units, lower-case code first. Fixed before the operator is asked,
    /// so a mistyped value cannot become a new unit.
    /// </summary>
    IReadOnlyList<CounterUnitChoice> Units { get; }

    /// <summary>
    /// Who may be offered, most relevant first, never longer than <paramref name="limit"/>.
    /// </summary>
    /// <remarks>
    /// Carried through this seam because this assembly specifies the finder without
    /// implementing it. The host owns ranking, grants and withheld-price suppression, so those
    /// cannot be drifted from here either.
    /// </remarks>
    IReadOnlyList<ProductHit> Find(string term, int limit);

    /// <summary>
    /// Create a complete catalogue entry from an exact scanned or entered barcode.
    /// </summary>
    Task<CounterCatalogOutcome> CreateForCodeAsync(
        string code,
        string name,
        Money price,
        string unitCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a complete catalogue entry for the supplied product identity. The code is optional,
    /// but must use exactly the same 3-13 character Code128 alphabet as stock intake when given.
    /// </summary>
    Task<CounterCatalogOutcome> CreateProductAsync(
        QuickProductRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Attach an exact barcode to an existing product. Used for the duplicate-barcode recovery
    /// path and for "make this barcode a product".
    /// </summary>
    Task<CounterCatalogOutcome> AttachCodeAsync(
        string code,
        Guid productUid,
        CancellationToken cancellationToken = default);
}
