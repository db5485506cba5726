using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>
/// How a <see cref="BrarivanTable"/> cell box lines its content up for each kind of column, shared by the header
/// and the rows so a heading sits over its values.
/// </summary>
public static class BrarivanTableCellLayout
{
    public static HorizontalAlignment AlignmentOf(TableCellKind kind) => kind switch
    {
        TableCellKind.Tabular => HorizontalAlignment.Right,
        TableCellKind.Rate or TableCellKind.Date => HorizontalAlignment.Center,
        _ => HorizontalAlignment.Stretch,
    };
}
