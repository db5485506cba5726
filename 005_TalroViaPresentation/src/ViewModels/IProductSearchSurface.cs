using System;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Presentation.Sales;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The product-search behaviour exposed to its shell-owned control.</summary>
/// <remarks>
/// The shell binds to this interface and nothing else: the search mode, the entry text, the picker's rows and the presenter's notices all surface as plain bindable state.
/// </remarks>
public interface IProductSearchSurface : INotifyPropertyChanged
{
    // ---- The entry ----

    /// <summary>What the entry shows.</summary>
    string EntryText { get; set; }

    /// <summary>The placeholder for the entry, in the current mode's words.</summary>
    string EntryWatermark { get; }

    /// <summary>The current search mode.</summary>
    ProductSearchMode SearchMode { get; }

    /// <summary>The current mode's own name.</summary>
    string SearchModeName { get; }

    /// <summary>Whether the mode is EVERYTHING.</summary>
    bool IsModeEverything { get; }

    /// <summary>Whether the mode is BARCODE.</summary>
    bool IsModeBarcode { get; }

    /// <summary>Whether the mode is TITLE.</summary>
    bool IsModeTitle { get; }

    /// <summary>The next mode's name.</summary>
    string SwitchModeLabel { get; }

    /// <summary>The shortcut that switches the mode.</summary>
    string SwitchModeKeystroke { get; }

    /// <summary>Moves to the next mode.</summary>
    void CycleSearchMode();

    // ---- The picker's rows and its place ----

    /// <summary>The picker, or <see langword="null"/> when there is none.</summary>
    ProductPickerViewModel? Picker { get; }

    /// <summary>Whether there is anything to show in place of the basket: a search result or a browse drill.</summary>
    bool HasSearchResults { get; }

    /// <summary>What the panel is labelled for.</summary>
    string SearchResultsHeading { get; }

    /// <summary>The panel's hint.</summary>
    string SearchResultsHint { get; }

    /// <summary>The up-arrow keystroke the hint names.</summary>
    string UpArrowLabel { get; }

    /// <summary>The down-arrow counterpart to <see cref="UpArrowLabel"/>.</summary>
    string DownArrowLabel { get; }

    /// <summary>What the arrows move between, named for accessibility.</summary>
    string BrowseRegionLabel { get; }

    // ---- Browse: the dropdown tree ----

    /// <summary>Whether the dropdown tree is showing.</summary>
    bool HasBrowsePanel { get; }

    /// <summary>Whether the search is rebuilding.</summary>
    bool HasSearchRebuildNotice { get; }

    /// <summary>The notice shown while the search is rebuilding.</summary>
    string? SearchRebuildNotice { get; }

    /// <summary>Whether the search is slow.</summary>
    bool IsSearchSlow { get; }

    /// <summary>The notice shown while the search is being waited on.</summary>
    string SearchingNotice { get; }

    /// <summary>Whether there is a "no product matches" hint to show.</summary>
    bool HasBrowseNoMatchHint { get; }

    /// <summary>The "no product matches" hint.</summary>
    string BrowseNoMatchHint { get; }

    /// <summary>Whether the search found no product genuinely, with nothing to wait for.</summary>
    bool IsBrowseNoMatchGenuine { get; }

    // ---- The shell's half of an outcome ----

    /// <summary>The clocks a scanner or a cashier's keystroke is read off.</summary>
    SalesEntryTiming Timing { get; }

    /// <summary>Whether a capture is open.</summary>
    bool IsCaptureOpen { get; }

    // ---- Driving the surface ----

    /// <summary>Submits the entry.</summary>
    ProductEntryOutcome Submit();

    /// <summary>The live preview for what is currently typed.</summary>
    ProductEntryOutcome PreviewSearch();

    /// <summary>Selects a product by uid.</summary>
    ProductEntryOutcome Pick(Guid productUid);

    /// <summary>Moves the highlighted hit one step: up for -1, down for +1.</summary>
    bool MoveSearchSelection(int delta);

    /// <summary>Drops the search panel. True when there was anything open to close.</summary>
    bool CloseSearch();

    /// <summary>Strips a scanner's framing keystrokes off the entry.</summary>
    bool StripScanAffixes();

    // ---- Events ----

    /// <summary>Raised when the shell must focus its entry control.</summary>
    event EventHandler? FocusEntryRequested;

    // ---- The FIND PRODUCT menu bindings ----

    /// <summary>Opens the search dropdown for menu binding. False when nothing was opened.</summary>
    public bool RequestFindProduct() => false;

    /// <summary>Opens the active drill's more/search panel. False when nothing was opened.</summary>
    public bool OpenSearchFamily() => false;

    /// <summary>Closes the active drill's more/search panel, the sibling of <see cref="CloseSearch"/>. False when nothing was closed.</summary>
    public bool CloseSearchFamily() => false;
}
