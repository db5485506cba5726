/*
 * Backs the suggestion popup shown while a cell is typed. It fills a fixed set of reusable rows:
 * up to two existing products, then up to three library suggestions. Both sections share one index
 * sequence, with existing rows first and library rows shifted by the existing count; Move,
 * TryTake, TryTakeExisting and IsExistingPlace all use that sequence. Offer trims the inputs,
 * fills or clears every row, clears the highlight, raises notifications and opens the popup when
 * anything is offered. Dismiss empties everything and closes it. Localised text is cached, and
 * RefreshWords reloads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// Shapes the suggestions for one Name cell into what its popup shows, and keeps the
/// highlight. Built once per grid with reusable rows: existing products above, library
/// suggestions below. The highlight is lost when a new offer arrives or the popup is dismissed.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed class BulkCreateSuggestionModel : INotifyPropertyChanged
{
    /// <summary>
    /// Caps the library section: Offer keeps only the first three suggestions and drops the rest.
    /// </summary>
    public const int RowCount = 3;
    /// <summary>
    /// Caps the existing section; with two existing products, the first library row takes index 2.
    /// </summary>
    public const int ExistingRowCount = 2;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    /// <summary>
    /// Row objects are created once in the constructor and never replaced, so bindings to Items
    /// stay attached; unused rows are cleared, not removed.
    /// </summary>
    private readonly BulkCreateSuggestionRow[] items;
    private readonly BulkCreateSuggestionRow[] existingItems;

    private bool isOpen;
    private int row;
    private int rowKey;
    /// <summary>
    /// These arrays are never null; they start empty and Dismiss resets them to empty, so Count and
    /// the length checks work without null tests.
    /// </summary>
    private BulkCreateSuggestion[] offered = [];
    private BulkCreateExistingProduct[] existingOffered = [];
    /// <summary>
    /// Uses the combined index sequence, with existing products counted first.
    /// </summary>
    private int highlighted = -1;
    private string listName = string.Empty;
    private string hintText = string.Empty;
    private string existingHeading = string.Empty;
    private string libraryHeading = string.Empty;

    public BulkCreateSuggestionModel(ILocaliser localiser, IValueFormatter formatter, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.localiser = localiser;
        this.formatter = formatter;
        this.currency = currency;
        items = Enumerable.Range(0, RowCount).Select(index => new BulkCreateSuggestionRow(index)).ToArray();
        existingItems = Enumerable.Range(0, ExistingRowCount).Select(index => new BulkCreateSuggestionRow(index)).ToArray();
        // Loads the localised text before any binding reads it.
        RefreshWords();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the popup appears or disappears.</summary>
    public event EventHandler? OpenChanged;

    public IReadOnlyList<BulkCreateSuggestionRow> Items => items;

    public IReadOnlyList<BulkCreateSuggestionRow> ExistingItems => existingItems;

    /// <summary>How many existing products are offered above the library suggestions.</summary>
    public int ExistingCount => existingOffered.Length;

    public bool HasExisting => existingOffered.Length > 0;

    /// <summary>True only in the one case where both sections are present.</summary>
    public bool ShowsLibraryHeading => existingOffered.Length > 0 && offered.Length > 0;

    public string ExistingHeading => existingHeading;

    public string LibraryHeading => libraryHeading;

    public bool IsOpen => isOpen;

    /// <summary>-1 while nothing in the popup is highlighted.</summary>
    public int Highlighted => highlighted;

    public bool HasHighlight => highlighted >= 0;

    /// <summary>The sheet row of the latest offer.</summary>
    public int Row => row;

    /// <summary>Identifies one edit session, so a stale offer is not applied to a later one.</summary>
    public int RowKey => rowKey;

    /// <summary>
    /// Upper bound of the combined sequence; two existing plus three library gives indices 0 to 4.
    /// </summary>
    public int Count => existingOffered.Length + offered.Length;
    public string ListName => listName;
    public string HintText => hintText;

    public void RefreshWords()
    {
        listName = localiser.Text(BulkCreateStringKeys.SuggestName);
        // The Enter key's localised name is put into the hint under the "key" placeholder.
        hintText = localiser.Text(
            BulkCreateStringKeys.SuggestHint,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["key"] = localiser.Text(BulkEditGridStringKeys.KeysEnter) });
        existingHeading = localiser.Text(BulkCreateStringKeys.SuggestExistingHeading);
        libraryHeading = localiser.Text(BulkCreateStringKeys.SuggestLibraryHeading);
        // Notifications go out only after all four strings have been updated.
        Raise(nameof(ListName));
        Raise(nameof(HintText));
        Raise(nameof(ExistingHeading));
        Raise(nameof(LibraryHeading));
    }

    /// <summary>Offers the library's suggestions for the cell being typed.</summary>
    public void Offer(int sheetRow, int key, IReadOnlyList<BulkCreateSuggestion> suggestions)
    {
        // With no existing matches, the existing rows are cleared and library rows number from 0.
        Offer(sheetRow, key, suggestions, []);
    }

    /// <summary>Offers the library's suggestions in the lower section and any existing matches above.</summary>
    public void Offer(int sheetRow, int key, IReadOnlyList<BulkCreateSuggestion> suggestions, IReadOnlyList<BulkCreateExistingProduct> existing)
    {
        ArgumentNullException.ThrowIfNull(suggestions);
        ArgumentNullException.ThrowIfNull(existing);
        // ToArray takes a snapshot of the trimmed lists as they are at the time of the call.
        offered = suggestions.Take(RowCount).ToArray();
        existingOffered = existing.Take(ExistingRowCount).ToArray();
        row = sheetRow;
        rowKey = key;
        highlighted = -1;

        // Each filled existing row gets this heading; library rows get an empty one.
        var heading = localiser.Text(BulkCreateStringKeys.SuggestExistingHeading);
        for (var index = 0; index < existingItems.Length; index++)
        {
            if (index < existingOffered.Length)
            {
                var product = existingOffered[index];
                var detail = BulkCreateExistingText.Details(localiser, formatter, currency, product.Sku, product.Price, product.Stock, " · ");
                var accessible = localiser.Text(
                    BulkCreateStringKeys.SuggestExistingAccessible,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = product.Name, ["details"] = detail });
                existingItems[index].Fill(product.Name, string.Empty, detail, accessible, index, heading);
            }
            else
            {
                existingItems[index].Clear();
            }
        }

        for (var index = 0; index < items.Length; index++)
        {
            if (index < offered.Length)
            {
                var suggestion = offered[index];
                var price = PriceLine(suggestion.CataloguePrice);
                // Empty parts are skipped so the spoken text has no stray separators; an empty
                // brand gives "name, price".
                var parts = new[] { suggestion.Name, suggestion.Brand, price }.Where(part => part.Length > 0);
                var accessible = string.Join(", ", parts);
                items[index].Fill(
                    suggestion.Name, suggestion.Brand, price, accessible,
                    existingOffered.Length + index, string.Empty);
            }
            else
            {
                items[index].Clear();
            }
        }

        RaiseSections();
        Raise(nameof(Highlighted));
        Raise(nameof(HasHighlight));
        // An empty offer closes a popup that is already open; SetOpen does nothing if the state is
        // unchanged.
        SetOpen(Count > 0);
    }

    /// <summary>
    /// Moves the highlight, clamped rather than wrapped. Returns false when the popup is not
    /// open, so the caller can leave the arrow keys for their own job.
    /// </summary>
    public bool Move(int delta)
    {
        // Returning false lets the caller use the arrow keys for their normal job.
        if (!isOpen || Count == 0)
        {
            return false;
        }

        // With no highlight, a positive delta goes to the first row and zero or negative to the
        // last. Otherwise the index is clamped: with Count 4 and highlight 3, +1 stays on 3.
        var next = highlighted < 0
            ? (delta > 0 ? 0 : Count - 1)
            : Math.Clamp(highlighted + delta, 0, Count - 1);
        Highlight(next);
        return true;
    }

    /// <summary>The offered suggestion at <paramref name="index"/>, when that row is open and populated.</summary>
    public bool TryTake(int index, out BulkCreateSuggestion? picked)
    {
        // Converts a combined index to a library position. With two existing products, index 3
        // becomes 1, and indices 0 and 1 go negative and fail.
        var position = index - existingOffered.Length;
        if (isOpen && position >= 0 && position < offered.Length)
        {
            picked = offered[position];
            return true;
        }

        picked = null;
        return false;
    }

    /// <summary>True for the rows above the library suggestions, which adopt rather than prefill.</summary>
    public bool IsExistingPlace(int index)
    {
        // Only existing rows answer true, and only while the popup is open.
        return isOpen && index >= 0 && index < existingOffered.Length;
    }

    public bool TryTakeExisting(int index, out BulkCreateExistingProduct? product)
    {
        if (IsExistingPlace(index))
        {
            product = existingOffered[index];
            return true;
        }

        product = null;
        return false;
    }

    public void Dismiss()
    {
        // If the popup is already closed and empty, nothing is cleared and no events are raised.
        if (!isOpen && offered.Length == 0 && existingOffered.Length == 0)
        {
            return;
        }

        offered = [];
        existingOffered = [];
        highlighted = -1;
        // Both sections are cleared so no row keeps old text after the popup closes.
        foreach (var item in items)
        {
            item.Clear();
        }

        foreach (var item in existingItems)
        {
            item.Clear();
        }

        RaiseSections();
        Raise(nameof(Highlighted));
        Raise(nameof(HasHighlight));
        SetOpen(false);
    }

    private void Highlight(int index)
    {
        highlighted = index;
        // Every row's flag is set, so the previously highlighted row is turned off in the same
        // pass.
        for (var position = 0; position < existingItems.Length; position++)
        {
            existingItems[position].SetHighlighted(position == index);
        }

        for (var position = 0; position < items.Length; position++)
        {
            // Library rows compare using the same shifted index that Offer gave them.
            items[position].SetHighlighted(existingOffered.Length + position == index);
        }

        Raise(nameof(Highlighted));
        Raise(nameof(HasHighlight));
    }

    private void SetOpen(bool open)
    {
        // Skips redundant IsOpen and OpenChanged notifications when the state does not change.
        if (isOpen == open)
        {
            return;
        }

        isOpen = open;
        Raise(nameof(IsOpen));
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }

    private string PriceLine(decimal? price)
    {
        // Null, zero and negative prices all show the no-price text.
        if (price is null or <= 0)
        {
            return localiser.Text(BulkCreateStringKeys.SuggestNoPrice);
        }

        try
        {
            // An ArgumentOutOfRangeException from building or formatting the amount falls back to
            // the no-price text; any other exception propagates.
            var formatted = formatter.Amount(Money.FromDecimal(price.Value, currency));
            return localiser.Text(
                BulkCreateStringKeys.SuggestPrice,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["price"] = formatted });
        }
        catch (ArgumentOutOfRangeException)
        {
            return localiser.Text(BulkCreateStringKeys.SuggestNoPrice);
        }
    }

    private void RaiseSections()
    {
        // All four values depend on both offered arrays, so they are raised together whenever
        // either array changes.
        Raise(nameof(Count));
        Raise(nameof(ExistingCount));
        Raise(nameof(HasExisting));
        Raise(nameof(ShowsLibraryHeading));
    }

    private void Raise(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
