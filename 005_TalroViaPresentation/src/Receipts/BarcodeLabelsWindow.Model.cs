/*
 * Records feeding a label print run: a source line is one product with a copy count, promotion and
 * stock records group such lines, and the stock source yields them through callbacks.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// An omitted batch or pack is Guid.Empty, and an omitted promotion or device is null.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelRunSourceLine(
    Guid ProductUid, int Copies, Guid BatchUid = default,
    Guid PackUid = default,
    Domain.Sales.LinePromotion? Promotion = null,
    LabelDevice? Device = null);

[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelRunPromotionLines(
    Domain.Sales.LinePromotion Promotion,
    IReadOnlyList<LabelRunSourceLine> Lines);

[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelRunStockLines(
    IReadOnlyList<LabelRunSourceLine> Lines);

[EditionFeature(Feature.LabelPrinting)]
public sealed record BarcodeLabelsStockSource(
    string LocationName,
    Func<Guid, Guid, LabelRunStockLines> LinesOfStock,
    Func<IReadOnlyList<Guid>, IReadOnlyDictionary<Guid, int>> CopiesFor);
