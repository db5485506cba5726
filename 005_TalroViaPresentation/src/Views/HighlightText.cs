using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class HighlightText : TextBlock
{
    /// <summary>
    /// Setting this rebuilds the text from the new value; a null list is passed on to Rebuild as it
    /// stands.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<TextSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<HighlightText, IReadOnlyList<TextSegment>?>(nameof(Segments));

    public static readonly StyledProperty<string?> LeadLabelProperty =
        AvaloniaProperty.Register<HighlightText, string?>(nameof(LeadLabel));

    public IReadOnlyList<TextSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public string? LeadLabel
    {
        get => GetValue(LeadLabelProperty);
        set => SetValue(LeadLabelProperty, value);
    }

    /// <summary>Picks up the TextBlock styles rather than needing its own.</summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SegmentsProperty)
        {
            Rebuild(change.GetNewValue<IReadOnlyList<TextSegment>?>());
        }
        else if (change.Property == LeadLabelProperty)
        {
            // The lead label is not part of the segments, so a change to it alone still needs the
            // current segments rebuilt around it.
            Rebuild(Segments);
        }
    }

    /// <summary>
    /// Looks the key up for the current theme variant, so a brush defined per theme follows light
    /// and dark; a missing key or a resource that is not a brush gives null.
    /// </summary>
    private IBrush? Resolve(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;
}
