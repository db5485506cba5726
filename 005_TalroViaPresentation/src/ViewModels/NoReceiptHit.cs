using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A catalog product found by a search where there is no receipt: its pack level, name, detail line,
/// unit, price when it has one, and whether it tracks lots.
/// </summary>
/// <remarks>
/// <paramref name="TracksLots" /> travels with the hit, because it decides what the screen offers for
/// the product.
/// </remarks>
public sealed record NoReceiptHit(
    Guid ProductUid,
    Guid PackLevelUid,
    string Name,
    string Detail,
    Unit Unit,
    Money? Price,
    bool TracksLots
);
