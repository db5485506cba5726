using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Controls;

/// <summary>
/// A <see cref="Border"/> whose padding is the only gap between its child and its own
/// bounds: <see cref="MeasureOverride(Avalonia.Size)"/> holds the child to the width left
/// after the pad.
/// </summary>
public sealed class ScrimBorder : Border
{
    // Pointing the style lookup back at the base Border type lets styles written for
    // `Border` reach this control.
    protected override System.Type StyleKeyOverride
    {
        get => typeof(Border);
    }

    // The child whose MaxWidth is held here, and the MaxWidth it had of its own.
    private Control? cappedChild;
    private double childMaxWidth = double.PositiveInfinity;

    /// <summary>
    /// Holds the one child to the width the padding leaves it.
    /// </summary>
    /// <remarks>
    /// Endless width is the only condition that is guarded; 0 — or any width the padding
    /// cannot leave it — is passed on so the child clamps itself to its own <c>MinWidth</c>.
    /// </remarks>
    protected override Size MeasureOverride(Size availableSize)
    {
        var child = Child;

        // The child's own MaxWidth is kept aside, so a smaller one still holds and endless width
        // gives it back.
        if (child is not null && !ReferenceEquals(child, cappedChild))
        {
            if (cappedChild is not null)
            {
                cappedChild.MaxWidth = childMaxWidth;
            }

            cappedChild = child;
            childMaxWidth = child.MaxWidth;
        }

        if (child is not null)
        {
            var pad = Padding;
            // For example, a width of 300 with padding 16 on each side leaves 268. Padding wider
            // than the space yields 0, never a negative width.
            var width = double.IsFinite(availableSize.Width)
                ? Math.Min(childMaxWidth, Math.Max(0, availableSize.Width - pad.Left - pad.Right))
                : childMaxWidth;

            // The value is written only when it differs, so a pass with an unchanged width leaves
            // the child's property untouched.
            if (!child.MaxWidth.Equals(width))
            {
                child.MaxWidth = width;
            }
        }

        return base.MeasureOverride(availableSize);
    }
}
