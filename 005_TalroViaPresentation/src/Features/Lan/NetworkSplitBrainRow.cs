using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>One finding of the "more than one Master PC" check: its lead words and the sentence that explains it.</summary>
/// <param name="Lead">The finding's lead words.</param>
/// <param name="Text">What was found, naming the computer and its addresses.</param>
[EditionFeature(Feature.Lan)]
public sealed record NetworkSplitBrainRow(string Lead, string Text);
