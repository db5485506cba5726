using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Packs segments into an equal-width grid and moves keyboard focus between them: Left/Right
/// step along flow direction, First/Last jump to the first/last focusable segment.
/// </summary>
/// <remarks>
/// Segments that are not focusable, not enabled or not visible are skipped.
/// </remarks>
public sealed class SegmentedPanel : UniformGrid, INavigableContainer
{
    /// <inheritdoc />
    IInputElement? INavigableContainer.GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        int count = Children.Count;
        if (count == 0)
        {
            return null;
        }

        // The index is -1 when from is not a direct child. Stepping right then starts at index 0.
        int index = from is Control control ? Children.IndexOf(control) : -1;
        bool reversed = FlowDirection == FlowDirection.RightToLeft;

        return direction switch
        {
            NavigationDirection.First => Find(-1, 1, wrap: false),
            NavigationDirection.Last => Find(count, -1, wrap: false),
            NavigationDirection.Right => Find(index, reversed ? -1 : 1, wrap),
            NavigationDirection.Left => Find(index, reversed ? 1 : -1, wrap),
            _ => null,
        };
    }

    private Control? Find(int start, int step, bool wrap)
    {
        int count = Children.Count;
        int at = start;

        // The loop runs at most count steps, so a full lap with no focusable segment returns null
        // instead of spinning.
        for (int n = 0; n < count; n++)
        {
            at += step;

            if (at < 0 || at >= count)
            {
                if (!wrap)
                {
                    return null;
                }

                // This wraps an out-of-range index into range. For example, with count 4, -1
                // becomes 3 and 4 becomes 0.
                at = ((at % count) + count) % count;
            }

            Control child = Children[at];
            if (child.Focusable && child.IsEnabled && child.IsVisible)
            {
                return child;
            }
        }

        return null;
    }
}
