/*
 * Defines routed event argument types for a sort request (column, member path and direction), an
 * export format, or an invoked row item, plus static helpers that work out per-row shading bands
 * from row-group membership.
 */
using System;
using Avalonia.Interactivity;
using System.ComponentModel;
using TalroVia.Application.Interchange;

namespace TalroVia.Presentation.Views;

public sealed class BrarivanTableSortRequestedEventArgs : RoutedEventArgs
{
    public BrarivanTableSortRequestedEventArgs(RoutedEvent routedEvent, BrarivanTableColumn column, string memberPath, ListSortDirection direction)
        : base(routedEvent)
    {
        Column = column;
        MemberPath = memberPath;
        Direction = direction;
    }

    public BrarivanTableColumn Column { get; }
    public string MemberPath { get; }
    public ListSortDirection Direction { get; }
}

public sealed class TableExportRequestedEventArgs : RoutedEventArgs
{
    public TableExportRequestedEventArgs(RoutedEvent routedEvent, TableExportFormat format)
        : base(routedEvent)
    {
        Format = format;
    }

    public TableExportFormat Format { get; }
}

public sealed class BrarivanTableItemInvokedEventArgs : RoutedEventArgs
{
    public BrarivanTableItemInvokedEventArgs(RoutedEvent routedEvent, object item)
        : base(routedEvent)
    {
        Item = item;
    }

    public object Item { get; }
}

public static class BrarivanTableBands
{
    // The shade alternates per CONSECUTIVE group: each row that starts a new
    // group flips the band, and rows that continue a group keep its shade.
    public static bool[] Bands(int rowCount, Func<int, bool> continuesGroup)
    {
        ArgumentNullException.ThrowIfNull(continuesGroup);
        // Zero or negative counts return an empty array rather than throwing.
        if (rowCount <= 0)
            return [];
        var result = new bool[rowCount];
        var shaded = false;
        // Row 0 always stays unshaded and is never passed to continuesGroup; for example, 4 rows
        // with continuesGroup(1)=true, (2)=false, (3)=true give false, false, true, true.
        for (var i = 1; i < rowCount; i++)
        {
            if (!continuesGroup(i))
                shaded = !shaded;
            result[i] = shaded;
        }
        return result;
    }

    /// <summary>
    /// A row continues a group only when it is a Member row and the previous row has a group other
    /// than None; a null previous row never matches.
    /// </summary>
    public static bool Continues(object? previous, object item)
        => item is IBrarivanTableRowGroup { RowGroup: BrarivanTableRowGroup.Member }
           && previous is IBrarivanTableRowGroup { RowGroup: not BrarivanTableRowGroup.None };
}
