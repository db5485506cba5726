using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One column of a <see cref="BrarivanTable"/>: its header, its width (pixels for every column but the last), what
/// kind of value it holds, and how a cell shows the row's value: through <see cref="Binding"/> or a
/// <see cref="CellTemplate"/>.
/// </summary>
public class BrarivanTableColumn : StyledElement
{
    public static readonly StyledProperty<string?> HeaderProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, string?>(nameof(Header));

    public static readonly StyledProperty<GridLength> WidthProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, GridLength>(nameof(Width), new GridLength(120));

    public static readonly StyledProperty<double> MinWidthProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, double>(nameof(MinWidth), 48d);

    /// <summary>The widest an automatic fit makes a column of words; figure columns have no such limit.</summary>
    public static readonly StyledProperty<double> MaxAutoWidthProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, double>(nameof(MaxAutoWidth), 360d);

    public static readonly StyledProperty<TableCellKind> KindProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, TableCellKind>(nameof(Kind));

    public static readonly StyledProperty<IDataTemplate?> CellTemplateProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, IDataTemplate?>(nameof(CellTemplate));

    public static readonly StyledProperty<bool> IsSortableProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, bool>(nameof(IsSortable));

    public static readonly StyledProperty<string?> SortMemberPathProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, string?>(nameof(SortMemberPath));

    /// <summary>The column's own name, which its sort and its saved width go by.</summary>
    public static readonly StyledProperty<string?> KeyProperty =
        AvaloniaProperty.Register<BrarivanTableColumn, string?>(nameof(Key));

    public string? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    public GridLength Width { get => GetValue(WidthProperty); set => SetValue(WidthProperty, value); }

    public double MinWidth { get => GetValue(MinWidthProperty); set => SetValue(MinWidthProperty, value); }

    public double MaxAutoWidth { get => GetValue(MaxAutoWidthProperty); set => SetValue(MaxAutoWidthProperty, value); }

    public TableCellKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public IDataTemplate? CellTemplate { get => GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }

    public bool IsSortable { get => GetValue(IsSortableProperty); set => SetValue(IsSortableProperty, value); }

    public string? Key { get => GetValue(KeyProperty); set => SetValue(KeyProperty, value); }

    /// <summary>Whether a click on the header sorts by this column; the name some screens read.</summary>
    public bool CanSort => IsSortable;

    /// <summary>
    /// The row property the column sorts by: the one named, else the column's key, else the path its binding reads.
    /// </summary>
    public string SortMemberPath
    {
        get => GetValue(SortMemberPathProperty)
               ?? Key
               ?? (Binding as ReflectionBinding)?.Path
               ?? string.Empty;
        set => SetValue(SortMemberPathProperty, value);
    }

    /// <summary>How a plain cell reads the row's value.</summary>
    [AssignBinding]
    public BindingBase? Binding { get; set; }
}
