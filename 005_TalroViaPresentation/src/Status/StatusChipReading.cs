using FluentIcons.Common;

namespace TalroVia.Presentation.Status;

/// <summary>
/// What a chip should display right now. Hidden is the reading of a chip that is not drawn at all.
/// </summary>
public sealed record StatusChipReading(
    bool Visible,
    Symbol Glyph,
    string Text,
    string Tooltip,
    StatusChipTone Tone,
    bool Spinning = false)
{
    /// <summary>The symbol a chip shows while its retry is running, whatever its probe reads.</summary>
    public static Symbol RetryingGlyph => Symbol.ArrowSync;

    /// <summary>
    /// Hidden is one shared instance; the glyph cast is never drawn because Visible is false, and
    /// Text and Tooltip are empty.
    /// </summary>
    public static StatusChipReading Hidden { get; } =
        new(false, Symbol.Circle, string.Empty, string.Empty, StatusChipTone.Neutral);
}
