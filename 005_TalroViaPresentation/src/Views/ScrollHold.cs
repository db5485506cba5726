using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Holds a table's head row at the top of its <see cref="ScrollViewer"/> while the table body
/// scrolls underneath.
/// <para>
/// The head row is shifted by a render transform, never re-measured, and only while its table
/// still has room below it. While it is held, the row carries the <c>.held</c> class and takes the
/// background of its nearest solid ancestor, and bring-into-view requests inside the scroller keep
/// their targets clear of the pinned band.
/// </para>
/// </summary>
public static class ScrollHold
{
    /// <summary>Style class set on every head row attached to a scroller.</summary>
    public const string RowClass = "sellytable-sticky-top";
    /// <summary>Style class set on a head row while it is held.</summary>
    private const string HeldClass = "held";
    /// <summary>A head row taller than this share of the viewport height is never held.</summary>
    private const double MaxStackShare = 0.40;

    public static readonly AttachedProperty<Border?> StickyTopProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, Border?>("StickyTop", typeof(ScrollHold));

    /// <summary>
    /// The control that closes the held table; when set, its bottom edge bounds how far the head
    /// row may travel, and the head row is seated above the wells between them.
    /// </summary>
    public static readonly AttachedProperty<Control?> StickyEndProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, Control?>("StickyEnd", typeof(ScrollHold));

    /// <summary>True on a pinned control while it is shifted.</summary>
    private static readonly AttachedProperty<bool> IsHeldProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsHeld", typeof(ScrollHold));

    /// <summary>The holder that currently claims a pinned box; a claimant that is no longer effectively visible gives it up.</summary>
    private static readonly AttachedProperty<object?> OwnerProperty =
        AvaloniaProperty.RegisterAttached<Border, object?>("Owner", typeof(ScrollHold));

    /// <summary>Set once a box's surface has been resolved from its ancestors, so the walk runs only once.</summary>
    private static readonly AttachedProperty<bool> SurfaceResolvedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("SurfaceResolved", typeof(ScrollHold));

    /// <summary>Set once a row's ancestors have been lifted above their siblings.</summary>
    private static readonly AttachedProperty<bool> LiftedProperty =
        AvaloniaProperty.RegisterAttached<Border, bool>("Lifted", typeof(ScrollHold));

    /// <summary>The z index a seated row's ancestors are raised to at least.</summary>
    private const int LiftedZ = 3;

    /// <summary>Each holder's reserved band at the top of the scroller's viewport, 0 while nothing is held.</summary>
    private static readonly AttachedProperty<Dictionary<object, double>?> InsetsProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, Dictionary<object, double>?>("Insets", typeof(ScrollHold));

    /// <summary>Set once the scroller's content has gone through BringIntoView handling.</summary>
    private static readonly AttachedProperty<bool> GuardedProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("Guarded", typeof(ScrollHold));

    /// <summary>Set once the scroller's ScrollChanged is subscribed.</summary>
    private static readonly AttachedProperty<bool> WatchedProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("Watched", typeof(ScrollHold));

    static ScrollHold()
    {
        // A replaced head row is released and undressed before the new one is dressed; the
        // scroller's ScrollChanged is subscribed only once.
        StickyTopProperty.Changed.AddClassHandler<ScrollViewer>((scroller, change) =>
        {
            // The old row is released with the scroller as holder, the same holder HoldPage claims
            // with, so a row owned by another holder is left alone.
            if (change.OldValue is Border old)
            {
                ReleaseRow(old, scroller);
                Undress(old);
            }
            if (change.NewValue is Border row)
            {
                Dress(row);
            }
            if (!scroller.GetValue(WatchedProperty))
            {
                scroller.SetValue(WatchedProperty, true);
                // Subscribed once per scroller, guarded by WatchedProperty, so swapping head rows
                // does not stack handlers.
                scroller.ScrollChanged += (_, _) => HoldPage(scroller);
            }
            HoldPage(scroller);
        });
        StickyEndProperty.Changed.AddClassHandler<ScrollViewer>((scroller, _) => HoldPage(scroller));
    }

    /// <summary>The head row to pin inside this scroller; null (the default) pins nothing.</summary>
    public static Border? GetStickyTop(ScrollViewer scroller)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        return scroller.GetValue(StickyTopProperty);
    }

    public static void SetStickyTop(ScrollViewer scroller, Border? value)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        scroller.SetValue(StickyTopProperty, value);
    }

    /// <summary>The control that closes the held table; null (the default) leaves the head row bounded by its parent.</summary>
    public static Control? GetStickyEnd(ScrollViewer scroller)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        return scroller.GetValue(StickyEndProperty);
    }

    public static void SetStickyEnd(ScrollViewer scroller, Control? value)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        scroller.SetValue(StickyEndProperty, value);
    }

    /// <summary>The band the pinned rows reserve in the scroller's viewport — the largest of its holders' reserves, 0 while none is held.</summary>
    public static double Inset(ScrollViewer scroller)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        Dictionary<object, double>? insets = scroller.GetValue(InsetsProperty);
        // Several holders can share a scroller; the deepest band wins, e.g. reserves 32 and 48
        // give an inset of 48.
        return insets is { Count: > 0 } ? insets.Values.Max() : 0;
    }

    /// <summary>Marks a row as a sticky head row.</summary>
    internal static void Dress(Border row) => row.Classes.Set(RowClass, true);

    internal static void Undress(Border row)
    {
        row.Classes.Set(RowClass, false);
        row.Classes.Set(HeldClass, false);
    }

    /// <summary>Puts every pinned element back in the flow and drops the holder's reserved band.</summary>
    internal static void Release(ScrollViewer? scroller, Control? holder, Border? row, Control? bar, Control? header)
    {
        if (header is not null)
        {
            Move(header, 0);
        }
        if (bar is not null)
        {
            Move(bar, 0);
        }
        ReleaseRow(row, holder);
        if (scroller is not null)
        {
            SetInset(scroller, holder, 0);
        }
    }

    /// <summary>
    /// Holds a table's bar and column header at the top of the page's viewport (under the page's own held row, when
    /// there is one) while the table's body still has room below them; the band they take is reserved as the
    /// holder's inset, so bring-into-view keeps rows clear of it.
    /// </summary>
    internal static void Update(ScrollViewer scroller, Control holder, Border? row, Control? bar, Control header, double bodyHeight)
    {
        Control? shownBar = bar is { IsVisible: true } ? bar : null;
        Control first = shownBar ?? header;
        double stackHeight = (shownBar?.Bounds.Height ?? 0) + header.Bounds.Height;
        if (!holder.IsEffectivelyVisible || stackHeight > scroller.Viewport.Height * MaxStackShare
            || first.TranslatePoint(default, scroller) is not { } firstAt)
        {
            Release(scroller, holder, null, bar, header);
            return;
        }

        // The band starts under the page's held row; the positions read include the current shift, which is taken off.
        double top = 0;
        if (row is { IsVisible: true } && row.Classes.Contains(HeldClass)
            && row.TranslatePoint(new Point(0, row.Bounds.Height), scroller) is { } rowBottom)
        {
            top = Math.Max(0, rowBottom.Y);
        }

        double current = (first.RenderTransform as TranslateTransform)?.Y ?? 0;
        double natural = firstAt.Y - current;
        double room = Math.Max(0, bodyHeight - header.Bounds.Height);
        double shift = Math.Clamp(top - natural, 0, room);

        EnsureSurface(header);
        if (shownBar is not null)
        {
            EnsureSurface(shownBar);
            Move(shownBar, shift);
        }

        bool moved = Move(header, shift);
        header.Classes.Set(HeldClass, shift > 0);
        SetInset(scroller, holder, shift > 0 ? top + stackHeight : 0);
        if (moved)
        {
            PopoverLayer.Follow(header);
        }
    }

    /// <summary>Drops a scroller's record of one holder.</summary>
    internal static void Forget(ScrollViewer scroller, object? holder)
    {
        // Removing with a null holder would throw, so callers are expected to pass the holder they
        // registered.
        scroller.GetValue(InsetsProperty)?.Remove(holder!);
    }

    /// <summary>Returns a head row to the flow, unless another holder owns it.</summary>
    internal static void ReleaseRow(Border? row, object? holder)
    {
        if (row is null)
        {
            return;
        }
        object? owner = row.GetValue(OwnerProperty);
        // Another live holder owns the row, so moving it back here would fight that holder's
        // shift.
        if (owner is not null && owner != holder)
        {
            return;
        }
        Move(row, 0);
        row.Classes.Set(HeldClass, false);
        row.SetValue(OwnerProperty, null);
    }

    /// <summary>Binds a Border's or Panel's background, once, to the nearest ancestor Border whose background is set and not fully transparent.</summary>
    internal static void EnsureSurface(Control target)
    {
        if (target.GetValue(SurfaceResolvedProperty) || target.GetVisualParent() is null)
        {
            return;
        }
        // Marked before the walk, so a target with no suitable ancestor or an unsupported type is
        // not walked again.
        target.SetValue(SurfaceResolvedProperty, true);
        AvaloniaProperty? property = target switch
        {
            Border => Border.BackgroundProperty,
            Panel => Panel.BackgroundProperty,
            _ => null,
        };
        if (property is null)
        {
            return;
        }
        foreach (Border ancestor in target.GetVisualAncestors().OfType<Border>())
        {
            if (ancestor.Background is { } background)
            {
                // A fully transparent solid brush would let scrolled rows show through the held
                // row, so the walk looks further up.
                if (background is ISolidColorBrush solid && solid.Color.A == 0)
                {
                    continue;
                }
                // Bound rather than copied, so later theme or background changes on the ancestor
                // reach the row.
                target.Bind(property, ancestor.GetObservable(Border.BackgroundProperty));
                return;
            }
        }
    }

    /// <summary>Resolves the row's surface and, once, raises every ancestor of the row that does not contain <paramref name="other"/> to at least <see cref="LiftedZ"/>, so the shifted row paints above its neighbours.</summary>
    internal static void EnsureSeat(Border row, Visual other)
    {
        EnsureSurface(row);
        if (row.GetValue(LiftedProperty) || row.GetVisualParent() is null)
        {
            return;
        }
        row.SetValue(LiftedProperty, true);
        Visual? ancestor = row.GetVisualParent();
        // Stops at the first ancestor that also contains the closing control, so the row is raised
        // only within the branch it shares with nothing below it.
        while (ancestor is Control { } control && !control.IsVisualAncestorOf(other))
        {
            if (control.ZIndex < LiftedZ)
            {
                control.ZIndex = LiftedZ;
            }
            ancestor = ancestor.GetVisualParent();
        }
    }

    /// <summary>Claims a pinned box for this pass: it is taken when free, already held by this holder, or held by a visual that is no longer effectively visible.</summary>
    private static bool TryOwn(Border row, object holder)
    {
        object? owner = row.GetValue(OwnerProperty);
        // A claimant that is no longer effectively visible gives up the box, so a hidden scroller
        // cannot keep a row pinned.
        if (owner is null || owner == holder || owner is Visual { IsEffectivelyVisible: false })
        {
            row.SetValue(OwnerProperty, holder);
            return true;
        }
        return false;
    }

    /// <summary>Applies a vertical shift through the render transform and reports whether anything changed.</summary>
    private static bool Move(Control control, double shift)
    {
        if (shift > 0)
        {
            if (control.RenderTransform is TranslateTransform translate)
            {
                // Equal shift returns false, so followers such as popovers are only moved when the
                // row really moved.
                if (translate.Y == shift)
                {
                    return false;
                }
                translate.Y = shift;
            }
            else
            {
                // Replaces any other transform kind on the control with a translation.
                control.RenderTransform = new TranslateTransform(0, shift);
            }
            control.SetValue(IsHeldProperty, true);
            return true;
        }
        // Zero or negative shift clears the transform; a control with none reports no change.
        if (control.RenderTransform is null)
        {
            return false;
        }
        control.RenderTransform = null;
        control.SetValue(IsHeldProperty, false);
        return true;
    }

    /// <summary>Records a holder's reserve; a positive reserve also guards the scroller's bring-into-view requests.</summary>
    private static void SetInset(ScrollViewer scroller, object? holder, double value)
    {
        Dictionary<object, double>? insets = scroller.GetValue(InsetsProperty);
        if (value > 0)
        {
            if (insets is null)
            {
                insets = new Dictionary<object, double>();
                scroller.SetValue(InsetsProperty, insets);
            }
            // Keyed by holder, so each holder's reserve is replaced in place and removed on
            // release.
            insets[holder!] = value;
            // Bring-into-view handling is attached only once something is actually reserved.
            Guard(scroller);
        }
        else
        {
            insets?.Remove(holder!);
        }
    }

    /// <summary>Pins the scroller's head row for the current geometry; idempotent, so it runs on every ScrollChanged.</summary>
    private static void HoldPage(ScrollViewer scroller)
    {
        Border? row = GetStickyTop(scroller);
        if (row is null || !row.IsVisible || row.Parent is not Visual holder
            || !scroller.IsEffectivelyVisible || !TryOwn(row, scroller))
        {
            ReleaseRow(row, scroller);
            SetInset(scroller, scroller, 0);
            return;
        }

        // No common visual root yet, e.g. before attachment, leaves the current state as it is
        // until the next pass.
        if (holder.TranslatePoint(new Point(row.Bounds.X, row.Bounds.Y), scroller) is not { } rowAt)
        {
            return;
        }
        // The row may travel down to its parent's bottom edge, or to the closing control's
        // bottom edge when one is set.
        double holderBottom = holder.TranslatePoint(new Point(0, holder.Bounds.Height), scroller)?.Y
            ?? rowAt.Y + row.Bounds.Height;
        Control? bar = GetStickyEnd(scroller);
        if (bar is not null && bar.IsVisible && bar.Parent is Visual barParent
            && barParent.TranslatePoint(new Point(bar.Bounds.X, bar.Bounds.Bottom), scroller) is { } barBottomAt)
        {
            holderBottom = barBottomAt.Y;
        }
        double height = row.Bounds.Height;
        // Room the row can travel: from its bottom edge to the bound. A parent 300 tall with a 40
        // row at its top leaves 260.
        double stack = Math.Max(0, holderBottom - (rowAt.Y + height));
        // Too little table below the row, or a row too tall for the viewport: leave it in the flow.
        if (stack < height || height > scroller.Viewport.Height * MaxStackShare)
        {
            ReleaseRow(row, scroller);
            SetInset(scroller, scroller, 0);
            return;
        }

        if (bar is not null)
        {
            EnsureSeat(row, bar);
        }
        else
        {
            EnsureSurface(row);
        }
        // The row's top above the viewport, e.g. at -120, gives a 120 shift, capped at the stack
        // so it never leaves its table.
        double shift = Math.Clamp(-rowAt.Y, 0, stack);
        bool moved = Move(row, shift);
        row.Classes.Set(HeldClass, shift > 0);
        // Reserve reaches the held row's bottom edge in viewport space, e.g. -120 + 120 + 40 = 40.
        SetInset(scroller, scroller, shift > 0 ? rowAt.Y + shift + height : 0);
        if (moved)
        {
            // Only after an actual move, so popovers anchored to the row follow it without work on
            // every scroll tick.
            PopoverLayer.Follow(row);
        }
    }

    /// <summary>Handles bring-into-view requests from the scroller's content once, so targets are scrolled clear of the pinned band.</summary>
    private static void Guard(ScrollViewer scroller)
    {
        // Handlers are added once per scroller; a scroller with non-control content gets none.
        if (scroller.GetValue(GuardedProperty) || scroller.Content is not Control content)
        {
            return;
        }
        scroller.SetValue(GuardedProperty, true);
        content.AddHandler(Control.RequestBringIntoViewEvent, (_, e) => OnBringIntoView(scroller, content, e));
    }

    /// <summary>Brings a target into view by moving the scroller's own offset, keeping its top edge below the pinned band; requests for held elements are swallowed.</summary>
    private static void OnBringIntoView(ScrollViewer scroller, Control content, RequestBringIntoViewEventArgs e)
    {
        double inset = Inset(scroller);
        if (inset <= 0 || e.TargetObject is not Visual target)
        {
            return;
        }
        for (Visual? ancestor = target; ancestor is not null && ancestor != content;
             ancestor = ancestor.GetVisualParent())
        {
            // A request from inside a held row is swallowed, since scrolling to it would chase the
            // shifted row.
            if (ancestor is Control { } held && held.GetValue(IsHeldProperty))
            {
                e.Handled = true;
                return;
            }
        }
        if (target.TranslatePoint(e.TargetRect.TopLeft, content) is not { } targetAt)
        {
            return;
        }

        double viewport = scroller.Viewport.Height;
        double offset = scroller.Offset.Y;
        double targetHeight = e.TargetRect.Height;
        // No room below the pinned band: the request is left to the default handling.
        if (viewport <= inset)
        {
            return;
        }
        double to = offset;
        // Targets under the band, or too tall to fit below it, are aligned just beneath the band:
        // target at 500 with inset 40 scrolls to 460.
        if (targetAt.Y < offset + inset || targetHeight > viewport - inset)
        {
            to = targetAt.Y - inset;
        }
        else if (targetAt.Y + targetHeight > offset + viewport)
        {
            // A target below the viewport is scrolled until its bottom edge meets the viewport
            // bottom.
            to = targetAt.Y + targetHeight - viewport;
        }
        double extent = Math.Max(0, scroller.Extent.Height - viewport);
        to = Math.Clamp(to, 0, extent);
        // Sub-pixel differences are ignored to avoid offset jitter; the request counts as handled
        // either way.
        if (Math.Abs(to - offset) > 0.5)
        {
            scroller.Offset = new Vector(scroller.Offset.X, to);
        }
        e.Handled = true;
    }
}
