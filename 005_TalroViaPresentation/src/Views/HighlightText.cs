using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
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
    /// Lays the text out again: the lead label (when set) and a space, then every segment as its own run, a marked
    /// segment in bold and in the brand text colour. No segments leave only the lead label.
    /// </summary>
    private void Rebuild(IReadOnlyList<TextSegment>? segments)
    {
        var inlines = Inlines ??= new InlineCollection();
        inlines.Clear();
        if (!string.IsNullOrEmpty(LeadLabel))
        {
            inlines.Add(new Run(LeadLabel + " "));
        }

        if (segments is null)
        {
            return;
        }

        foreach (var segment in segments)
        {
            var run = new Run(segment.Text);
            if (segment.IsMarked)
            {
                run.FontWeight = FontWeight.Bold;
                if (Resolve("BrarivanBrandTextBrush") is { } brush)
                {
                    run.Foreground = brush;
                }
            }

            inlines.Add(run);
        }
    }

    /// <summary>
    /// Looks the key up for the current theme variant, so a brush defined per theme follows light
    /// and dark; a missing key or a resource that is not a brush gives null.
    /// </summary>
    private IBrush? Resolve(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;
}
