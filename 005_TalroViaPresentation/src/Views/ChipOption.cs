namespace TalroVia.Presentation.Views;

/// <summary>
/// One chip of a chip strip that narrows a list: its key, its words, the count shown beside them and the tone the
/// count is drawn in.
/// </summary>
public sealed record ChipOption(string Key, string Label, string Count = "", StatTone Tone = StatTone.Neutral)
{
    /// <summary>Whether the chip shows a count.</summary>
    public bool HasCount => !string.IsNullOrEmpty(Count);
}
