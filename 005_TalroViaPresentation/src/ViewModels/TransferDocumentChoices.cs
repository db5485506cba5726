using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A reason offered for a transfer or an adjustment.</summary>
[EditionFeature(Feature.StockMovementOperations)]
public sealed record TransferReasonViewModel(ResourceKey Key, string Name);

/// <summary>How a lost or damaged line is written off.</summary>
[EditionFeature(Feature.StockMovementOperations)]
public sealed record TransferDispositionViewModel(
    string Title,
    string Line);

/// <summary>One answer of a confirmation dialog.</summary>
[EditionFeature(Feature.StockMovementOperations)]
public sealed record TransferChoiceViewModel(
    bool IsDestructive,
    string Title);
