using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>The fixed words of the recorded imports tab: its column headers, the record panel's labels and its buttons.</summary>
[EditionFeature(Feature.InterchangeLibrary)]
public sealed class ImportHistoryText
{
    /// <summary>Reads every word in the current language.</summary>
    public ImportHistoryText(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        NumberHeader = localiser.Text(ImportHistoryStringKeys.ColImport);
        SourceHeader = localiser.Text(ImportHistoryStringKeys.ColFile);
        AddedHeader = localiser.Text(ImportHistoryStringKeys.ColAdded);
        LibraryHeader = localiser.Text(ImportHistoryStringKeys.ColLibrary);
        SkippedHeader = localiser.Text(ImportHistoryStringKeys.ColSkipped);
        AdjustmentHeader = localiser.Text(ImportHistoryStringKeys.ColAdjustment);
        AddedLabel = localiser.Text(ImportHistoryStringKeys.PanelProducts);
        LibraryLabel = localiser.Text(ImportHistoryStringKeys.PanelLibrary);
        SkippedLabel = localiser.Text(ImportHistoryStringKeys.PanelSkipped);
        FirstProductsHeading = localiser.Text(ImportHistoryStringKeys.PanelCreated);
        AdjustmentHeading = localiser.Text(ImportHistoryStringKeys.PanelLinked);
        AdjustmentHint = localiser.Text(ImportHistoryStringKeys.PanelNoAdjustment);
        AdjustmentSuffix = localiser.Text(ImportHistoryStringKeys.PanelNoAdjustment);
        ProductsGone = localiser.Text(ImportHistoryStringKeys.PanelHoldsNothing);
        Footnote = localiser.Text(ImportHistoryStringKeys.Footnote);
        HistoryEmpty = localiser.Text(ImportHistoryStringKeys.Empty);
        MainOnlyNote = localiser.Text(ImportHistoryStringKeys.MainOnly);
        RecordPanelName = localiser.Text(ImportHistoryStringKeys.PanelName);
        ShowProducts = localiser.Text(ImportHistoryStringKeys.ShowProducts);
        EditInBulk = localiser.Text(ImportHistoryStringKeys.EditInBulk);
        PrintLabels = localiser.Text(ImportHistoryStringKeys.PrintLabels);
    }

    /// <summary>The import number column.</summary>
    public string NumberHeader { get; }
    /// <summary>The file column.</summary>
    public string SourceHeader { get; }
    /// <summary>The added column.</summary>
    public string AddedHeader { get; }
    /// <summary>The library column.</summary>
    public string LibraryHeader { get; }
    /// <summary>The skipped column.</summary>
    public string SkippedHeader { get; }
    /// <summary>The adjustment column.</summary>
    public string AdjustmentHeader { get; }
    /// <summary>The panel's added label.</summary>
    public string AddedLabel { get; }
    /// <summary>The panel's library label.</summary>
    public string LibraryLabel { get; }
    /// <summary>The panel's skipped label.</summary>
    public string SkippedLabel { get; }
    /// <summary>The heading over the first products made.</summary>
    public string FirstProductsHeading { get; }
    /// <summary>The heading over the adjustments linked to the record.</summary>
    public string AdjustmentHeading { get; }
    /// <summary>The hint under the adjustments.</summary>
    public string AdjustmentHint { get; }
    /// <summary>The line shown when no adjustment is linked.</summary>
    public string AdjustmentSuffix { get; }
    /// <summary>The line shown when the record's products are all gone.</summary>
    public string ProductsGone { get; }
    /// <summary>The note under the table.</summary>
    public string Footnote { get; }
    /// <summary>The line shown when nothing was imported yet.</summary>
    public string HistoryEmpty { get; }
    /// <summary>The note that only the Master PC acts on records.</summary>
    public string MainOnlyNote { get; }
    /// <summary>The record panel's accessible name.</summary>
    public string RecordPanelName { get; }
    /// <summary>The show-products button.</summary>
    public string ShowProducts { get; }
    /// <summary>The edit-in-bulk button.</summary>
    public string EditInBulk { get; }
    /// <summary>The print-labels button.</summary>
    public string PrintLabels { get; }
}
