/*
 * Cell kinds run from Corner at 0, the default, to Empty at 4.
 */
namespace TalroVia.Presentation.ViewModels;

public enum DetailGridCellKind
{
    Corner = 0,

    ColumnHeading,

    RowHeading,

    Cell,

    Empty
}
