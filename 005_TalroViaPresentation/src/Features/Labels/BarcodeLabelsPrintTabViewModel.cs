namespace TalroVia.Presentation.Features.Labels;

using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

/// <summary>One selectable design, as the chips show it.</summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed record BarcodeLabelsDesignChoice(Guid Uid, string Name, string Size, LabelRunDesign Design);

/// <summary>One selectable stock size, as the chips show it.</summary>
[EditionFeature(Feature.ExtendedOperations)]
public sealed record BarcodeLabelsPackChoice(LabelStock Stock, string Count, string Size);
