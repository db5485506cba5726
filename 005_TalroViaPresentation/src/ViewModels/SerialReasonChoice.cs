using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One movement reason the serial intake offers, paired with the name
/// shown in the picker.
/// </summary>
[EditionFeature(Feature.CatalogSerialTracking)]
public sealed record SerialReasonChoice(MovementReason Reason, string Name, bool IsBought = false)
{
    /// <summary>
    /// This replaces the record's generated member listing, so a picker rendering items by ToString
    /// shows only the name.
    /// </summary>
    public override string ToString() => Name;
}
