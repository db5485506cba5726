using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The stamp — a date or title followed by a clock — drawn with its time at
/// <see cref="TimeRatio" /> the size of the rest. Text is only split where it ends in
/// hour:minute or hour:minute AM/PM; anything else draws whole at the control's size, weight and colour.
/// </summary>
public sealed partial class StampText : TextBlock
{
    public static readonly StyledProperty<string?> StampProperty =
        AvaloniaProperty.Register<StampText, string?>(nameof(Stamp));

    private const double TimeRatio = 0.85;
    private const string MutedBrushKey = "TextMutedBrush";

    /// <summary>
    /// The date group must end in a non-space and the time is anchored to the end, so "Mon 3 Feb
    /// 14:05" splits into "Mon 3 Feb" and "14:05", and "9:30 pm" is kept whole as the time;
    /// trailing text after the clock stops the match.
    /// </summary>
    private static readonly Regex Clock = new(
        @"^(?<date>.*\S)\s+(?<time>\p{Nd}{1,2}:\p{Nd}{2}(?:\s?[AaPp][Mm])?)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rebuilds when the stamp or the font size changes, since the time's size is derived from
    /// FontSize times TimeRatio, for example 20 gives 17.
    /// </summary>
    static StampText()
    {
        StampProperty.Changed.AddClassHandler<StampText>((control, _) => control.Rebuild());
        FontSizeProperty.Changed.AddClassHandler<StampText>((control, _) => control.Rebuild());
    }

    public string? Stamp
    {
        get => GetValue(StampProperty);
        set => SetValue(StampProperty, value);
    }

    /// <summary>
    /// Reuses the TextBlock theme so this subclass is styled like a plain TextBlock.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>
    /// Rebuilt on theme change so the brush looked up by MutedBrushKey follows the active variant.
    /// </summary>
    public StampText() => ActualThemeVariantChanged += (_, _) => Rebuild();

    /// <summary>
    /// Writes the stamp: a stamp that ends in a clock time keeps its date at full size and shows the time smaller,
    /// in the muted colour; any other stamp is shown as it is.
    /// </summary>
    private void Rebuild()
    {
        var stamp = Stamp;
        var match = string.IsNullOrEmpty(stamp) ? Match.Empty : Clock.Match(stamp);
        Text = null;
        Inlines?.Clear();
        if (!match.Success)
        {
            Text = stamp;
            return;
        }

        var inlines = Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        inlines.Add(new Avalonia.Controls.Documents.Run(match.Groups["date"].Value));
        var time = new Avalonia.Controls.Documents.Run(" " + match.Groups["time"].Value) { FontSize = FontSize * TimeRatio };
        if (this.TryFindResource(MutedBrushKey, ActualThemeVariant, out object? brush) && brush is IBrush muted)
            time.Foreground = muted;
        inlines.Add(time);
    }
}
