using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// A column that may be changed at all, and what kind of cell it is: the
/// unit every band's ticks are taken in. Carries no Avalonia type, so the
/// catalogue that lists it asks nothing of the UI and is testable on its own.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
internal readonly record struct ChangeColumnFacts(
    string Title,
    BulkEditChangeKind Kind,
    bool IsBarcode,
    bool HoldsToMrp);
