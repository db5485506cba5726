namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys Presentation interpolates into the summary carried by
/// <see cref="Controls.MultiPicker"/>'s own control: the count of what is
/// selected and the one word that clears it. Supplied to the control by the
/// screen's own subject, so this reusable control never names one screen's
/// own product set.
/// </summary>
public static class MultiPickerStringKeys
{
    // "{count} selected".
    public static readonly ResourceKey Selected = ResourceKey.For("multi-picker.selected");

    // "+ {count} more", for the chips this picker's own width could not carry.
    public static readonly ResourceKey More = ResourceKey.For("multi-picker.more");

    // "Clear": one press leaving the picker holding nothing.
    public static readonly ResourceKey Clear = ResourceKey.For("multi-picker.clear");

    // The word announced when the picker's flyout closes.
    public static readonly ResourceKey Done = ResourceKey.For("multi-picker.done");
}
