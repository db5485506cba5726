namespace TalroVia.Presentation.Features.Labels;

using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

/// <summary>One header match for the document search, already worded.</summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed record BarcodeLabelsDocumentRow(
    LabelRunSourceDocument Document, string Number, string Party, string Date, string Size, string AccessibleName);

/// <summary>One match for the product search, already worded.</summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed record BarcodeLabelsMatchRow(LabelRunProductMatch Match, string AccessibleName)
{
    public string Name => Match.Name;
}
