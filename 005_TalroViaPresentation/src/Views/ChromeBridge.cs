using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One column a view model declares for a table: the binding path of its header (on the table's data context), the
/// row member it shows, its width (0: the wide one), its kind, and how it sorts.
/// </summary>
public sealed record ChromeColumn(
    string HeaderPath,
    string ValuePath,
    double Width,
    TableCellKind Kind = TableCellKind.Text,
    string? SortMemberPath = null);

/// <summary>Turns the columns a view model declares into the table's columns.</summary>
public static class ChromeBridge
{
    // The table lets only its last column fill what remains; a column declared wide gets this many pixels.
    private const double WideWidth = 280;

    public static BrarivanTableColumn[] Columns(IEnumerable<ChromeColumn> columns) =>
        [.. columns.Select(Column)];

    private static BrarivanTableColumn Column(ChromeColumn declared)
    {
        var column = new BrarivanTableColumn
        {
            Kind = declared.Kind,
            Width = new GridLength(declared.Width > 0 ? declared.Width : WideWidth),
            Binding = new Binding(declared.ValuePath),
            IsSortable = declared.SortMemberPath is not null,
            SortMemberPath = declared.SortMemberPath,
        };
        column.Bind(BrarivanTableColumn.HeaderProperty, new Binding(declared.HeaderPath));
        return column;
    }
}
