using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The barcodes assigned to products and their packs.</summary>
public interface IBarcodeStore
{
    /// <summary>The assignment of the exact value, null when the value is free.</summary>
    BarcodeAssignment? Find(string value);

    /// <summary>The assignments of any of the values, one row per value held.</summary>
    IReadOnlyList<BarcodeAssignment> FindAny(IReadOnlyCollection<string> values);

    /// <summary>Every barcode assigned to the product and its packs.</summary>
    IReadOnlyList<BarcodeAssignment> ForProduct(Guid productUid);

    /// <summary>Assigns a free value.</summary>
    void Add(BarcodeAssignment assignment);

    /// <summary>Frees the value.</summary>
    void Remove(string value);
}
