namespace TalroVia.Application.Catalog;

/// <summary>Whether a variant family's head still holds stock of its own, which its variants cannot sell past.</summary>
public interface IParentStockHeld
{
    /// <summary>Whether the product holds stock of its own.</summary>
    bool Holds(Guid productUid);

    /// <summary>Whether the product's own held stock stops it from being sold.</summary>
    bool BlocksSale(Guid productUid);

    /// <summary>The products among <paramref name="productUids"/> that hold stock of their own.</summary>
    IReadOnlySet<Guid> HoldingAmong(IReadOnlyList<Guid> productUids);
}
