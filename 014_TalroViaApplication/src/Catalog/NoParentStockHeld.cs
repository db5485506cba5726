namespace TalroVia.Application.Catalog;

/// <summary>The stand-in where no parent holds stock: it holds no product and blocks no sale.</summary>
public sealed class NoParentStockHeld : IParentStockHeld
{
    public static NoParentStockHeld Instance { get; } = new();

    private NoParentStockHeld()
    {
    }

    public bool Holds(Guid productUid) => false;

    public bool BlocksSale(Guid productUid) => false;

    /// <summary>
    /// A new empty set per call, so a caller that changes it changes nothing shared.
    /// </summary>
    public IReadOnlySet<Guid> HoldingAmong(IReadOnlyList<Guid> productUids) => new HashSet<Guid>();
}
