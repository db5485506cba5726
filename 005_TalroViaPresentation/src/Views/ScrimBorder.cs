using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Views;

/// <summary>
/// <see cref="Border"/> that keeps its child inside the padded width: the child's
/// <c>MaxWidth</c> becomes the available width less the horizontal padding, so the child
/// reflows instead of growing wider than the surface.
/// </summary>
public sealed class ScrimBorder : Border
{
    // Styles and themes keyed on Border apply to this subclass as well.
    protected override Type StyleKeyOverride => typeof(Border);

    // The child whose MaxWidth is managed here, and the MaxWidth it had of its own.
    private Control? _cappedChild;
    private double _childMaxWidth = double.PositiveInfinity;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Skipped for infinite width, such as inside a horizontal scroller, where no cap can be
        // computed and the child keeps its own MaxWidth.
        if (Child is { } child)
        {
            if (!ReferenceEquals(child, _cappedChild))
            {
                if (_cappedChild is not null)
                {
                    _cappedChild.MaxWidth = _childMaxWidth;
                }
                _cappedChild = child;
                _childMaxWidth = child.MaxWidth;
            }
            double cap = _childMaxWidth;
            if (double.IsFinite(availableSize.Width))
            {
                Thickness pad = Padding;
                // Clamped at zero: a padding wider than the space, e.g. 40 wide with 30 left and 30
                // right padding, gives 0 rather than -20.
                cap = Math.Min(cap, Math.Max(0, availableSize.Width - pad.Left - pad.Right));
            }
            // Only writes on change, since setting MaxWidth invalidates measure and an
            // unconditional write would measure again on every pass.
            if (!child.MaxWidth.Equals(cap))
            {
                child.MaxWidth = cap;
            }
        }
        return base.MeasureOverride(availableSize);
    }
}
