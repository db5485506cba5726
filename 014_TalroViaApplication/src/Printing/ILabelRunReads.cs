using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>Reads behind the printing-run picker; system-owned and unwatched.</summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelRunReads
{
    /// <summary>The currently active products in one category, as plain identifiers - the picker's only part of the catalogue.</summary>
    IReadOnlyList<Guid> ProductsInCategory(Guid categoryUid);

    /// <summary>The currently active products a supplier delivers, as plain identifiers - the picker's only part of purchasing.</summary>
    IReadOnlyList<Guid> ProductsDeliveredBy(Guid supplierUid);

    /// <summary>
    /// The products holding more than zero at the location, plus every product the agreed window
    /// changed at it, optionally restricted to one category - both concerns of the gaining the view
    /// serves: the picker's list and a "print what has come into stock" drain buys a window to read
    /// the changes from.
    /// </summary>
    IReadOnlyList<LabelStockHeld> ProductsWithStock(Guid locationUid, Guid? categoryUid);

    /// <summary>Current stock at a location, for the given products - including those holding no row there.</summary>
    IReadOnlyList<LabelStockHeld> StockOf(Guid locationUid, IReadOnlyCollection<Guid> productUids);
}
