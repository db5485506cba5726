using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using TalroVia.Application.Printing;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Where a completed sale's document went, and how it was handed over.
/// </summary>
public readonly record struct CompletionDocumentResult(
    CompletionDocumentOutcome Outcome,
    string TargetName,
    bool OnClipboard = false,
    bool AppOpened = false,
    bool Pasted = false);

/// <summary>
/// One printer offered on the completion screen.
/// </summary>
public readonly record struct CompletionReceiptPrinter(
    Guid Uid,
    string Name,
    PrintTargetKind Target,
    bool IsDefault);

/// <summary>
/// The customer's phones and the names used when sharing a completed sale's receipt.
/// </summary>
public readonly record struct CompletionShareContext(
    IReadOnlyList<string> Phones,
    string CustomerName,
    string BusinessName);

/// <summary>
/// A single row of children laid out side by side, clipped to its own bounds. Children can be
/// marked pinned through the attached <c>IsPinned</c> property.
/// </summary>
public sealed class OverflowRowPanel : Panel
{
    private const double ParkedAt = 10000d;

    public static readonly AttachedProperty<bool> IsPinnedProperty =
        AvaloniaProperty.RegisterAttached<OverflowRowPanel, Control, bool>("IsPinned", false);

    public OverflowRowPanel()
    {
        // Clipping keeps children that run past the right edge from drawing outside the row.
        ClipToBounds = true;
    }

    public static bool GetIsPinned(Control element) => element.GetValue(IsPinnedProperty);

    public static void SetIsPinned(Control element, bool value) => element.SetValue(IsPinnedProperty, value);

    /// <summary>
    /// The pin is also read from a ContentPresenter's child, so an item counts as pinned when it is
    /// wrapped in a presenter.
    /// </summary>
    private static bool IsPinnedChild(Control child) =>
        GetIsPinned(child) || (child is ContentPresenter { Child: { } content } && GetIsPinned(content));

    protected override Size MeasureOverride(Size availableSize)
    {
        double height = 0d;
        double width = 0d;
        foreach (var child in Children)
        {
            // Each child is measured with unlimited width so it reports its natural width;
            // overflow past the row is clipped rather than squeezed.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            // Hidden children and children with zero width add nothing to the row's width or
            // height.
            if (child.IsVisible && child.DesiredSize.Width > 0d)
            {
                height = Math.Max(height, child.DesiredSize.Height);
                width += child.DesiredSize.Width;
            }
        }

        // The width is capped at the available width, so a crowded row never asks for more room.
        // When the width is unbounded, the summed width is returned, e.g. children of 40 and 60
        // give 100.
        return new Size(Math.Min(width, double.IsInfinity(availableSize.Width) ? width : availableSize.Width), height);
    }
}

/// <summary>
/// What a line priced in packs knows about itself: its pack text, its own unit, whether it may
/// go past stock, and how it rounds.
/// </summary>
public sealed record PackLineFacts(
    PackText Text,
    Unit OwnUnit,
    bool PastStockAllowed,
    RoundingMode Rounding);

/// <summary>
/// How a quantity reads on a row: the plain reading outside pack text, the full reading in it.
/// </summary>
public static class PackQuantityText
{
    public static string Plain(IValueFormatter formatter, Quantity quantity, bool inPack)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        // Outside pack text the plain reading is used. Pack text gets the full reading.
        if (!inPack)
        {
            return formatter.QuantityPlain(quantity);
        }

        return formatter.Quantity(quantity);
    }
}
