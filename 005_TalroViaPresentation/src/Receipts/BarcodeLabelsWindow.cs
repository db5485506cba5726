/*
 * Describes label-run inputs: a source document of one of four kinds, with its number, party, time
 * and product count, and a matched product with its barcode flag.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.LabelPrinting)]
public enum LabelRunSourceDocumentKind { Completed, Parked, Receipt, StockCount }

[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelRunSourceDocument(
    Guid Uid, LabelRunSourceDocumentKind Kind, string Number,
    string PartyName, DateTimeOffset At, int ProductCount);

[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelRunProductMatch(
    Guid ProductUid, string Name, bool ExactBarcode, Guid PackUid = default)
{
    /// <summary>
    /// This property has no initializer, so it is null unless set with init.
    /// </summary>
    public IReadOnlyList<Guid> VariantUids { get; init; }
}
