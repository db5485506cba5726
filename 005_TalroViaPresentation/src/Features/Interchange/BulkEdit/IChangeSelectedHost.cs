using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The grid behind the change-selected dialog (<see cref="BulkEditChangeModel"/>): the bulk-edit grid
/// or the bulk-create grid. It names the selected cells and their column, works the new values out
/// and takes the edits the dialog plans.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
internal interface IChangeSelectedHost
{
    /// <summary>The words the dialog shows.</summary>
    ILocaliser Localiser { get; }

    /// <summary>Formats the figures the dialog shows.</summary>
    IValueFormatter Formatter { get; }

    /// <summary>From how many cells on the plan is worked out off the screen's thread.</summary>
    int AsyncThreshold { get; }

    /// <summary>The selected cells the change applies to and how many rows are selected; false when the selection offers no change.</summary>
    bool TryTargets(out List<(int Row, int Spec)> found, out int rowsSelected);

    /// <summary>What the column at this index holds and how it may be changed.</summary>
    ChangeColumnFacts Describe(int spec);

    /// <summary>The money columns a money change may copy from, leaving out this one.</summary>
    IReadOnlyList<BulkEditChangeOption> MoneySources(int excludingSpec);

    /// <summary>The key of the column at this index.</summary>
    BulkEditColumnKey KeyOf(int spec);

    /// <summary>The ready-made entries of a choice column.</summary>
    IEnumerable<BulkEditChoiceItem> ChoicesFor(int spec);

    /// <summary>The value the cell holds now.</summary>
    BulkEditValue ValueOfCell(int row, int spec);

    /// <summary>Works out the new money value of the cell.</summary>
    BulkMoneyResult WorkOutMoney(int row, int spec, BulkMoneyRequest request);

    /// <summary>Reads typed text as a value of the column; null when it can't be read.</summary>
    BulkEditValue? ParseTyped(int row, int spec, string text);

    /// <summary>A new in-store barcode that none of <paramref name="chosen"/> holds; null when none is left.</summary>
    string? NewBarcode(HashSet<string> chosen);

    /// <summary>Whether two values are the same.</summary>
    bool SameValue(BulkEditValue left, BulkEditValue right);

    /// <summary>The name of the product on the row.</summary>
    string NameOf(int row);

    /// <summary>The cell's text as it was loaded.</summary>
    string LoadedText(int row, int spec);

    /// <summary>How the value reads in the column.</summary>
    string PreviewText(int row, int spec, BulkEditValue value);

    /// <summary>Applies the planned edits as one step.</summary>
    void ApplyChange(List<BulkEditCellEdit> edits);

    /// <summary>Says how many cells the change made.</summary>
    void ToastChange(int count);
}
