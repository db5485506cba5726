namespace TalroVia.Presentation.Views;

/// <summary>
/// One figure of a <see cref="ResultSummaryCard"/>: its label, the value as written, an optional line under it and
/// the tone the value is drawn in.
/// </summary>
public sealed record ResultTile(string Label, string Value, string? Detail = null, StatTone Tone = StatTone.Neutral)
{
    /// <summary>Whether the tile carries a line under its value.</summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}
