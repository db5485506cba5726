using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One device entry mode the split list offers (manual or paste), paired
/// with the name shown in the picker.
/// </summary>
[EditionFeature(Feature.CatalogSerialTracking)]
public sealed record DeviceEntryMode(bool IsPaste, string Name)
{
    /// <summary>
    /// Returning just Name makes a picker showing items by ToString display the mode's name, not
    /// every record member.
    /// </summary>
    public override string ToString() => Name;
}
