using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Reorder worksheet's three views.</summary>
/// <remarks>
/// One filter rather than a second screen, because the thing being asked is one question with three
/// answers: what is short and has a supplier to be asked for it.
/// </remarks>
[EditionFeature(Feature.ReorderWorksheet)]
public enum ReorderChip
{
    All = 0,
    Low = 1,
    Out = 2
}
