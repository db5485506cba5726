using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One printer a shopkeeper can pick, carrying what it is always identified by rather than only its screen name.</summary>
[EditionFeature(Feature.CustomLabels)]
public readonly record struct LabelPrinterChoice(Guid Uid, string Name);
