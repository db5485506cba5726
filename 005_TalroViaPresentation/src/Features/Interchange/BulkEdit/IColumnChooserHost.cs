using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The grid that the columns panel chooses columns for: the bulk-edit grid and the bulk-create grid.
/// The panel reads the columns on offer and which are shown, and asks the grid to show, hide, move and
/// save them; LayoutChanged tells it the grid's columns changed underneath it.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public interface IColumnChooserHost
{
    /// <summary>Raised when the shown columns, their order or the column set change.</summary>
    event EventHandler LayoutChanged;

    /// <summary>The words the panel shows.</summary>
    ILocaliser Localiser { get; }

    /// <summary>Formats the counts the panel shows.</summary>
    IValueFormatter Formatter { get; }

    /// <summary>False until the grid has its columns.</summary>
    bool ChooserReady { get; }

    /// <summary>True while a dialog of the grid is open; the panel then holds back.</summary>
    bool IsAnyDialogOpen { get; }

    /// <summary>Changes when a new set of columns is loaded, so the panel can tell the columns were replaced.</summary>
    object ColumnsIdentity { get; }

    /// <summary>Every column on offer, in order, with its group.</summary>
    IReadOnlyList<ColumnChooserEntry> ChooserColumns { get; }

    /// <summary>The indexes of the shown columns, in the order shown.</summary>
    IReadOnlyList<int> ShownSpecs { get; }

    /// <summary>The id of the column set in use.</summary>
    string CurrentColumnSet { get; }

    /// <summary>True once the shown columns differ from the column set's.</summary>
    bool ColumnsCustomised { get; }

    /// <summary>The column sets the panel offers.</summary>
    IReadOnlyList<BulkEditColumnSetChoice> ColumnSetChoices { get; }

    /// <summary>The grid's row height.</summary>
    double RowHeight { get; set; }

    /// <summary>How many leading columns stay put while scrolling across.</summary>
    int FrozenColumns { get; set; }

    /// <summary>The label of the tick that keeps the title column with the first columns.</summary>
    string KeepWithTitleLabel { get; }

    /// <summary>Puts the column set with this id in use.</summary>
    void SelectColumnSet(string id);

    /// <summary>Goes back to the column set's own columns.</summary>
    void ResetColumns();

    /// <summary>Saves the shown columns as a column set under this name; false when it can't.</summary>
    bool SaveCurrentAsSet(string name);

    /// <summary>Deletes the saved column set with this name; false when it can't.</summary>
    bool DeleteColumnSet(string name);

    /// <summary>Shows the column at this index.</summary>
    void ShowColumn(int spec);

    /// <summary>Hides the column at this index.</summary>
    void HideColumn(int spec);

    /// <summary>Moves the shown column at this index by delta places.</summary>
    void MoveShown(int spec, int delta);
}
