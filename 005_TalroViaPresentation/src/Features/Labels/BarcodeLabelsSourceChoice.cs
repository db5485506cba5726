using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// One row in the labels' source picker: the id of the picked source and its display name.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsSourceChoice(Guid Uid, string Name);
