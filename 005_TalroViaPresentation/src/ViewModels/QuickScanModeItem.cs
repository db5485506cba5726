using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One choice in the camera's mode picker: the mode, its display name and a sentence of
/// what it does. <c>ToString</c> is the Name.</summary>
[EditionFeature(Feature.Purchasing)]
public sealed record QuickScanModeItem(QuickScanMode Mode, string Name, string Hint)
{
    /// <summary>
    /// Without an item template, the picker shows each choice through ToString, so this shows the
    /// Name.
    /// </summary>
    public override string ToString() => Name;
}
