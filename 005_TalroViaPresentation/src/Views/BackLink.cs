using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using FlowDir = Avalonia.Media.FlowDirection;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The screen's way back out: an arrow icon and a label 8 apart. The stride is written
/// down inside the link itself rather than riding any container's spacing.
/// </summary>
public sealed class BackLink : Button
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<BackLink, string?>(nameof(Text));

    private readonly SymbolIcon arrow;

    public BackLink()
    {
        Classes.Add("link");
        HorizontalAlignment = HorizontalAlignment.Left;

        // Not hit-testable, so clicks on the arrow reach the button beneath.
        arrow = new SymbolIcon { Symbol = Symbol.ArrowLeft, IsHitTestVisible = false };
        // Bound as a resource observable so the icon follows a theme change of the inline icon
        // size without rebuilding the link.
        arrow.Bind(TemplatedControl.FontSizeProperty, this.GetResourceObservable("BrarivanIconInline"));

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));

        // The 8 between arrow and label lives here, so the gap holds in any container.
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { arrow, label },
        };
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Styled as a plain Button, so the "link" class carries the look.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Mirrored, not swapped, so the arrow still points back right-to-left.
        if (change.Property == FlowDirectionProperty)
            arrow.RenderTransform =
                FlowDirection == FlowDir.RightToLeft ? new ScaleTransform(-1, 1) : null;
    }
}
