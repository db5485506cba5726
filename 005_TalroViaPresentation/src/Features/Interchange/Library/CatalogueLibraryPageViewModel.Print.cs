/*
 * Keeps the price-change line and its expandable table. LoadChangesAsync reads the changes for the
 * selected source on a worker, formats each amount and replaces PriceChangeRows in one go.
 * changeCount then decides whether the line shows and which plural caption it uses. The line hides
 * when the user may not see price changes, and IsChangesOpen is true only while the line shows.
 */
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.Library;

public sealed partial class CatalogueLibraryPageViewModel
{
    // ------------------------------------------------------------------ changes

    public BatchCollection<LibraryPriceChangeRow> PriceChangeRows { get; } = new BatchCollection<LibraryPriceChangeRow>();

    public bool ShowsPriceChangeLine => changeCount > 0 && services.CanSeePriceChanges();

    public string PriceChangeLine => services.Localiser.Plural(CatalogueLibraryPageStringKeys.ChangesLine, changeCount,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = services.Formatter.Count(changeCount) });

    /// <summary>
    /// isChangesOpen is kept while the line is hidden, so the list reappears open when changes come
    /// back.
    /// </summary>
    public bool IsChangesOpen => isChangesOpen && ShowsPriceChangeLine;

    private void ResolveChanges()
    {
        Notify(nameof(PriceChangeLine));
    }

    /// <summary>
    /// Only flips the flag. Whether the list shows still depends on ShowsPriceChangeLine.
    /// </summary>
    public void ToggleChanges()
    {
        isChangesOpen = !isChangesOpen;
        Notify(nameof(IsChangesOpen));
    }

    /// <summary>Read the library's price changes for the shown source.</summary>
    private async Task LoadChangesAsync(CancellationToken cancellationToken)
    {
        // Without permission or outside the Ready state, nothing is read. The rows are emptied and
        // the count is zeroed so no stale line stays visible.
        if (!services.CanSeePriceChanges() || state != LibraryPageState.Ready)
        {
            changeCount = 0;
            PriceChangeRows.ReplaceAll([]);
            Notify(nameof(ShowsPriceChangeLine));
            Notify(nameof(IsChangesOpen));
            return;
        }
        // Null when the all-sources choice, or no source, is selected.
        var source = selectedSource?.Uid;
        var changes = await Task.Run(() => services.PriceChanges(source, cancellationToken), cancellationToken).ConfigureAwait(true);
        // Missing or non-positive amounts show this text instead of a number.
        var dash = Words["changes_none_value"];
        var rows = changes.Select(change => new LibraryPriceChangeRow(
            change.Name, Amount(change.OldHint, dash), Amount(change.NewHint, dash), Amount(change.OldMrp, dash), Amount(change.NewMrp, dash), Amount(change.ShopPrice, dash))).ToArray();
        changeCount = rows.Length;
        // One batch notification, so a window full of rows is one pass through the grid, not one per row.
        PriceChangeRows.ReplaceAll(rows);

        Notify(nameof(ShowsPriceChangeLine));
        Notify(nameof(PriceChangeLine));
        Notify(nameof(IsChangesOpen));
    }

    /// <summary>
    /// Null, zero or negative values give none. Other values are formatted in the shop currency,
    /// and a value that Money.FromDecimal rejects with ArgumentOutOfRangeException also gives none.
    /// Example: 0 gives the dash text, and 12.5 gives the formatted amount.
    /// </summary>
    private string Amount(decimal? value, string none)
    {
        if (value is not { } amount || amount <= 0m)
        {
            return none;
        }
        try
        {
            return services.Formatter.Amount(Money.FromDecimal(amount, services.Currency));
        }
        catch (ArgumentOutOfRangeException)
        {
            return none;
        }
    }

}
