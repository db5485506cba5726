using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Ligne du sélecteur de motif d'ajustement de stock.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct AdjustmentReasonChoiceViewModel(MovementReason Reason, string Name);
