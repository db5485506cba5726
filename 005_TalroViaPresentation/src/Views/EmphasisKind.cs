using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// How a run is weighted and coloured, as the master ledger draws it.
/// </summary>
/// <remarks>
/// Four kinds only: a fifth would be invented rather than found. What a run costs comes from its primitive and
/// its kind together, through <c>AttributedSentence.InkFor</c>.
/// </remarks>
[EditionFeature(Feature.ReturnWorkflow)]
public enum EmphasisKind { Plain, Strong, Positive, Negative }
