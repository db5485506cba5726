/*
 * Holds the page's reset-and-reload path, used after a delete or an add, and the opening and
 * closing of family rows. RefreshAfterChangeAsync either resets every filter or only goes back to
 * the first page. It then refreshes the library, clears the cached family options, rereads the
 * sources, searches and reloads the price changes. ToggleVariantsAsync inserts a family's option
 * rows into Rows or removes them, reading the options through the shared cache the first time.
 */
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;

namespace TalroVia.Presentation.Features.Interchange.Library;

public sealed partial class CatalogueLibraryPageViewModel
{
    /// <summary>
    /// Writes the fields directly, so no setter starts a search of its own. The picker lists are
    /// then narrowed again with an empty query, and every affected property is announced.
    /// </summary>
    private void ResetFilters()
    {
        applying = true;
        try
        {
            searchText = string.Empty;
            scanText = string.Empty;
            categoryQuery = string.Empty;
            brandQuery = string.Empty;
            chipKey = "all";
            pageIndex = 0;
            // The first choice, which is the all-sources entry when there is more than one source.
            selectedSource = SourceChoices.FirstOrDefault();
            chosenCategories = [];
            chosenBrands = [];
        }
        finally
        {
            applying = false;
        }
        categoryOptions = categoryIndex.Narrow(string.Empty);
        brandOptions = brandIndex.Narrow(string.Empty);
        Notify(nameof(SearchText));
        Notify(nameof(ScanText));
        Notify(nameof(CategoryQuery));
        Notify(nameof(BrandQuery));
        Notify(nameof(CategoryOptions));
        Notify(nameof(BrandOptions));
        Notify(nameof(SelectedChip));
        Notify(nameof(PageIndex));
        Notify(nameof(SelectedSource));
        Notify(nameof(SelectedSourceOption));
        Notify(nameof(ChosenCategories));
        Notify(nameof(SelectedCategoryOptions));
        Notify(nameof(ChosenBrands));
        Notify(nameof(SelectedBrandOptions));
        NotifySelectAll();
    }

    private async Task RefreshAfterChangeAsync(CancellationToken cancellationToken, bool keepFilters = false)
    {
        // ApplyAddedAsync passes keepFilters when matches remain past the cap, so the same filters
        // show what is left.
        if (keepFilters)
        {
            // Back to the first page; the filters stay.
            pageIndex = 0;
            Notify(nameof(PageIndex));
            NotifySelectAll();
        }
        else
        {
            ResetFilters();
        }
        try
        {
            // The library is brought up to date before its sources are read again.
            await Task.Run(services.RefreshLibrary, cancellationToken).ConfigureAwait(true);
            // Cleared after the refresh, because the cached options may no longer match the
            // library.
            familyFacts.Clear();
            var sourced = await Task.Run(() => services.Sources(cancellationToken), cancellationToken).ConfigureAwait(true);
            // A refused sources read keeps the previous sources and state. The search below then
            // still runs against them when there are any.
            if (sourced.Verdict == GuardVerdict.Executed && sourced.Result is not null)
            {
                sources = sourced.Result;
                ApplySources();
                SetState(sources.Count == 0 ? LibraryPageState.Empty : LibraryPageState.Ready);
            }
            if (sources.Count > 0)
            {
                await SearchNowAsync(cancellationToken).ConfigureAwait(true);
                await LoadChangesAsync(cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
        }
    }

    /// <summary>Open or close a family folder, reading its options the first time it is opened.</summary>
    /// <remarks>The options are read once and kept until the library is read again.</remarks>
    public async Task ToggleVariantsAsync(LibraryRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Rows that cannot expand are ignored.
        if (!row.CanExpand)
        {
            return;
        }

        if (row.IsExpanded)
        {
            row.SetExpanded(false);
            // Closing removes every row whose Family is this row, which means its option rows, and
            // then resets the expanded flag.
            Rows.ReplaceAll(Rows.Where(each => !ReferenceEquals(each.Family, row)).ToArray());
            return;
        }

        try
        {
            if (row.Variants is null)
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
                // Read only the first time. Later openings reuse the option rows kept on the row.
                var options = await OptionsOfAsync(row.Item.Uid, linked.Token).ConfigureAwait(true);
                row.KeepVariants(options, services.Formatter, services.Currency);
            }
            // Looked up again after the await. If the row left the page or was expanded in the
            // meantime, nothing is inserted.
            var at = Rows.IndexOf(row);
            if (at < 0 || row.IsExpanded)
            {
                return;
            }
            // The option rows take their ticks from the selection before they are shown.
            SyncVariantTicks(row);
            row.SetExpanded(true);
            // The option rows are inserted directly after their family row.
            Rows.ReplaceAll([.. Rows.Take(at + 1), .. row.Variants!, .. Rows.Skip(at + 1)]);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
