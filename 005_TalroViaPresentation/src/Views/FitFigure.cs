using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A <see cref="Viewbox"/> that never enlarges its child: it scales the child down to fit
/// and otherwise reports no more than the child's own size.
/// </summary>
public class FitFigure : Viewbox
{
    /// <summary>
    /// Uniform with DownOnly keeps the aspect ratio and never scales the child above its natural
    /// size.
    /// </summary>
    public FitFigure()
    {
        Stretch = Stretch.Uniform;
        StretchDirection = StretchDirection.DownOnly;
    }

    // Styled and templated as a plain Viewbox.
    protected override Type StyleKeyOverride => typeof(Viewbox);

    protected override Size MeasureOverride(Size availableSize)
    {
        // The measure is capped at the child's own desired size, so the box never asks for more
        // room than the unscaled child. With a child of 120x40 and a base answer of 300x40, it
        // reports 120x40.
        Size desired = base.MeasureOverride(availableSize);
        Control? child = Child;
        // Without a child, or once StretchDirection has been changed, this falls back to plain
        // Viewbox behaviour.
        if (child is null || StretchDirection != StretchDirection.DownOnly)
        {
            return desired;
        }

        Size natural = child.DesiredSize;
        return new Size(Math.Min(desired.Width, natural.Width), Math.Min(desired.Height, natural.Height));
    }
}
