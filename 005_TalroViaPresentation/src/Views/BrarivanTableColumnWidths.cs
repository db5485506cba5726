using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The widths of a <see cref="BrarivanTable"/>'s columns: every column but the last is a fixed number of pixels; the
/// last takes what remains, never less than its minimum.
/// </summary>
public sealed class BrarivanTableColumnWidths
{
    private readonly double[] leading;

    public BrarivanTableColumnWidths(IReadOnlyList<double> leading, double lastMinWidth)
    {
        ArgumentNullException.ThrowIfNull(leading);
        this.leading = [.. leading];
        LastMinWidth = lastMinWidth;
    }

    /// <summary>How many columns there are, the last included.</summary>
    public int Count => leading.Length + 1;

    /// <summary>The least width the last column is given.</summary>
    public double LastMinWidth { get; }

    /// <summary>The width of one of the leading columns.</summary>
    public double Leading(int index) => leading[index];

    /// <summary>The sum of the leading widths and the last column's minimum: the least width a row needs.</summary>
    public double MinimumTotal
    {
        get
        {
            double total = LastMinWidth;
            foreach (var width in leading)
                total += width;
            return total;
        }
    }
}
