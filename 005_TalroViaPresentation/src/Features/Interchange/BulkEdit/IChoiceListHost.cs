using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The grid behind a ready-made list (<see cref="BulkEditChoiceModel"/>): the bulk-edit grid or the
/// bulk-create grid. It fills the list for a cell and takes the entry chosen.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
internal interface IChoiceListHost
{
    /// <summary>The words the list shows.</summary>
    ILocaliser Localiser { get; }

    /// <summary>Formats the figures the list shows.</summary>
    IValueFormatter Formatter { get; }

    /// <summary>Fills <paramref name="content"/> with the entries for the cell; false when the cell offers no list.</summary>
    bool TryBuild(int row, int sheetColumn, ChoiceListContent content);

    /// <summary>Puts the chosen value in the cell.</summary>
    void ChooseValue(int row, int sheetColumn, BulkEditValue value);

    /// <summary>Sets the chosen reason on the row's stock change.</summary>
    void ChooseReason(int row, MovementReason reason);
}
