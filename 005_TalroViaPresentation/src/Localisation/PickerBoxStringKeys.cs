namespace TalroVia.Presentation.Localisation;

/// <summary>
/// String keys for the picker text box's own chrome — its clear button and
/// its search results captions.
/// </summary>
public static class PickerBoxStringKeys
{
    /// <summary>The clear button's word (not the filter overlay's
    /// <see cref="PickerStringKeys.FiltersClear"/> — a different surface).</summary>
    public static readonly ResourceKey Clear = ResourceKey.For("picker_box.clear");

    /// <summary>The search's "nothing matches" line.</summary>
    public static readonly ResourceKey NoResults = ResourceKey.For("picker_box.no_results");

    /// <summary>The search's results caption with the matches count.</summary>
    public static readonly ResourceKey Matches = ResourceKey.For("picker_box.matches");
}
