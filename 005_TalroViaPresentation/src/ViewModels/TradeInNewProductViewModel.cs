using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Input;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.TradeIn;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The small dialog a new trade-in product is made from: named, given a kind, and
/// optionally starred a brand from the packaged library.
/// </summary>
/// <remarks>
/// <para>
/// Naming one that already exists is the one mistake a new product is most often
/// made by, so as the customer types the catalogue is asked, after a short debounce,
/// and its answers are shown under the name field.
/// </para>
/// <para>
/// Kinds are the ones a trade-in can take. A brand is chosen from a picker rather
/// than typed; having none is itself the answer for a device with no maker. Nothing
/// here knows a brand list's source: the screen hands the catalogue over, and the
/// catalogue decides where it comes from.
/// </para>
/// </remarks>
[EditionFeature(Feature.TradeIn)]
public sealed class TradeInNewProductViewModel : LocalisedViewModel {
    /// <summary>How many suggestions are shown at once, the same as everywhere else one is.</summary>
    private const int MatchLimit = 3;

    /// <summary>How long the matching waits after the last keystroke, so a fast typist costs nothing.</summary>
    private const int SearchDelayMilliseconds = 120;

    private readonly ILocaliser localiser;
    private readonly ITradeInCatalogue catalogue;
    private TradeInKindChoice selectedKind;
    private PickerOption? selectedBrand;
    /// <summary>
    /// Bumped on each brand load; a load that finds the number moved on was overtaken by a later
    /// Begin and drops its result.
    /// </summary>
    private int brandVersion;
    private bool isOpen;
    private bool isBusy;
    /// <summary>
    /// Generation counter for name matching. Every path that clears or replaces the suggestions
    /// bumps it, so a search still waiting on its delay or the catalogue cannot repopulate them
    /// afterwards.
    /// </summary>
    private int searchVersion;
    private TradeInLibraryItem? chosenLibrary;
    /// <summary>
    /// True only while UseLibrary writes the library name into the field, so that write does not
    /// count as the customer editing and does not clear the choice or start a search.
    /// </summary>
    private bool fillingName;
    private Task loadingBrands = Task.CompletedTask;
    private string refusal = string.Empty;
    private Task searching = Task.CompletedTask;
    /// <summary>
    /// Set by Escape to hide the library suggestions without clearing them; reset by any new typing
    /// or fresh suggestions.
    /// </summary>
    private bool suggestionsClosed;
    private string libraryHeader = string.Empty;

    /// <summary>Initialises the dialog against its localiser and the trade-in catalogue.</summary>
    /// <param name="localiser">The localiser every label is resolved through; must not be null.</param>
    /// <param name="catalogue">The catalogue products are searched in and added to; must not be null.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="localiser"/> or <paramref name="catalogue"/> is null.</exception>
    public TradeInNewProductViewModel(ILocaliser localiser, ITradeInCatalogue catalogue) {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(catalogue);
        this.localiser = localiser;
        this.catalogue = catalogue;
        NameField = new InputField(InputRules.For(InputKind.ProductName), localiser, true, null);
        NameField.PropertyChanged += (object? _, PropertyChangedEventArgs e) => {
            // Reacts only to text changes while open, so the clears done by Close, Use and
            // SubmitAsync start no search.
            if (e.PropertyName != nameof(InputField.Text) || !isOpen) {
                return;
            }
            if (!fillingName) {
                // Editing the name away from the chosen programme makes it a hand entry again.
                if (chosenLibrary is not null && !string.Equals(NameField.Text.Trim(), chosenLibrary.Name, StringComparison.Ordinal)) {
                    chosenLibrary = null;
                    // An empty property name asks bindings to refresh everything, since many
                    // library-dependent properties change together.
                    Notify(string.Empty);
                }
                suggestionsClosed = false;
                // The task is kept so tests can await it; any earlier search is made stale by the
                // version bump inside SearchAsync.
                searching = SearchAsync(NameField.Text);
            }
            // Raised even while filling from the library, because the name and so whether adding
            // is allowed have changed.
            Notify(nameof(CanAdd));
        };
        // Kinds[0] below assumes TradeInDeviceTypes.Taken is not empty; an empty list throws here.
        Kinds = [.. TradeInDeviceTypes.Taken.Select(type => new TradeInKindChoice(type, localiser.Text(DeviceStringKeys.OfType(type))))];
        selectedKind = Kinds[0];
        // Called once here so every label is filled before the first bind; later language changes
        // call it again.
        Resolve();
    }

    /// <summary>The name field, Enter-confirmed where the document offers an editor.</summary>
    public InputField NameField { get; }

    /// <summary>The brand the new product is starred against, when one is.</summary>
    /// <value>The packaged library's brands, the field's only source.</value>
    public ObservableCollection<PickerOption> BrandOptions { get; } = new ObservableCollection<PickerOption>();

    /// <summary>The label over the brand field.</summary>
    public string BrandLabel { get; private set; } = string.Empty;

    /// <summary>The note typed after the brand label.</summary>
    public string OptionalText { get; private set; } = string.Empty;

    /// <summary>The brand field's placeholder.</summary>
    public string BrandPlaceholder { get; private set; } = string.Empty;

    /// <summary>The bounded suggestion rows shown under the name field.</summary>
    /// <value>At most three products the catalogue already has; empty while there are none to show.</value>
    public ObservableCollection<TradeInPickRow> Matches { get; } = new ObservableCollection<TradeInPickRow>();

    /// <summary>The bounded library programmes under the hand entry, one letter each.</summary>
    /// <value>At most three programme names; empty while the typed text names no programme.</value>
    public ObservableCollection<TradeInPickRow> LibraryMatches { get; } = new ObservableCollection<TradeInPickRow>();

    /// <summary>The library entry's clear link.</summary>
    public string LibraryClearLabel { get; private set; } = string.Empty;

    /// <summary>Raised after this dialog opens.</summary>
    public event EventHandler? Opened;

    /// <summary>Raised after a product is added, carrying it and its kind.</summary>
    public event EventHandler<TradeInProduct>? Chosen;

    /// <summary>Raised after this dialog closes by any route.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when a suggestion press moves the highlight, so the view scrolls the row into reach.</summary>
    public event EventHandler<TradeInPickRow>? HighlightMoved;

    /// <summary>The dialog's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The name field's label.</summary>
    public string NameLabel { get; private set; } = string.Empty;

    /// <summary>The suggestions' label, naming what the customer typed.</summary>
    public string DidYouMeanLabel { get; private set; } = string.Empty;

    /// <summary>The kind choices' label.</summary>
    public string KindLabel { get; private set; } = string.Empty;

    /// <summary>The word flagging the name as required.</summary>
    public string RequiredText { get; private set; } = string.Empty;

    /// <summary>The note a trade-in library entry is explained by.</summary>
    public string Note { get; private set; } = string.Empty;

    /// <summary>The label on a library suggestion's start button.</summary>
    public string UseLabel { get; private set; } = string.Empty;

    /// <summary>The dialog's submit button.</summary>
    public string AddLabel { get; private set; } = string.Empty;

    /// <summary>The dialog's cancel button.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The shortcut hint on the cancel button.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The shortcut hint on the submit button.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>Gets the kinds a trade-in can take.</summary>
    public IReadOnlyList<TradeInKindChoice> Kinds { get; private set; }

    /// <summary>Gets or sets the kind the product is filed under.</summary>
    /// <remarks>
    /// Reopening returns to the dialog's first kind.
    /// </remarks>
    public TradeInKindChoice SelectedKind {
        get => selectedKind;
        set {
            // A null value is ignored, so the dialog always has a kind.
            if (value is null || Equals(selectedKind, value)) {
                return;
            }
            selectedKind = value;
            Notify(nameof(SelectedKind));
        }
    }

    /// <summary>The brand the next product is starred against, when one is.</summary>
    /// <value>Null until one is chosen — which is also the answer for a device with no maker.</value>
    public PickerOption? SelectedBrand {
        get => selectedBrand;
        set {
            if (Equals(selectedBrand, value)) {
                return;
            }
            selectedBrand = value;
            Notify(nameof(SelectedBrand));
        }
    }

    /// <summary>Whose message the empty list shows: the brand catalogue's, or the picker's own.</summary>
    /// <value>Never null.</value>
    public string BrandNoResults => localiser.Text(BrandOptions.Count == 0
        ? TradeInStringKeys.ProductDialogBrandNone
        : PickerBoxStringKeys.NoResults);

    /// <summary>The brand field's withdraw button, which undoes the star.</summary>
    public string BrandClear => localiser.Text(
        PickerBoxStringKeys.Clear,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["field"] = BrandLabel });

    /// <summary>The brand list's first load: the screen waits on it rather than guessing.</summary>
    /// <value>Completed at once until the dialog is first opened.</value>
    public Task LoadingBrands => loadingBrands;

    /// <summary>Whether there is anything to show between the name field and the kind choice.</summary>
    public bool HasMatches => Matches.Count > 0;

    /// <summary>
    /// Whether a library programme is offered under the name, which is also whether
    /// Enter means the programme rather than a new hand-entered product.
    /// </summary>
    public bool HasLibraryMatches => LibraryMatches.Count > 0 && chosenLibrary is null && !suggestionsClosed;

    /// <summary>The bar above the library programmes.</summary>
    public string LibraryHeader => libraryHeader;

    /// <summary>Whether a library programme has been chosen rather than hand-entered from its code.</summary>
    public bool IsLibraryChosen => chosenLibrary is not null;

    /// <summary>Whether nothing from the library is being used, so the product is the customer's own.</summary>
    public bool IsHandEntry => chosenLibrary is null;

    /// <summary>The chosen programme's name, or empty while none has been chosen.</summary>
    public string ChosenLibraryName => chosenLibrary?.Name ?? string.Empty;

    /// <summary>The chosen programme's detail line, or empty while none has been chosen.</summary>
    public string ChosenLibraryDetail => chosenLibrary?.Detail ?? string.Empty;

    /// <summary>The chosen programme's letters, or empty while none has been chosen.</summary>
    public string ChosenLibraryMark => chosenLibrary?.MarkText ?? string.Empty;

    /// <summary>The note the chosen library programme is explained by, the hand entry's otherwise.</summary>
    public string ActiveNote => chosenLibrary is null ? Note : localiser.Text(TradeInStringKeys.ProductDialogLibraryNote, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = chosenLibrary.Name });

    /// <summary>Whether the catalogue is currently adding a product.</summary>
    /// <value>True while an <see cref="SubmitAsync"/> call is running.</value>
    public bool IsBusy => isBusy;

    /// <summary>Gets the refusal shown under the fields, empty when there is none.</summary>
    public string Refusal => refusal;

    /// <summary>Whether a refusal is shown.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether the submit button can be pressed: a name is typed and nothing is in flight.</summary>
    public bool CanAdd => !isBusy && NameField.Text.Trim().Length > 0;

    /// <summary>Whether this dialog is open.</summary>
    public bool IsOpen => isOpen;

    /// <summary>The pending name-matching pass, for deterministic tests to await.</summary>
    /// <value>Completed at once when the name suggests nothing to find.</value>
    public Task Searching => searching;

    /// <summary>
    /// Opens the dialog with the name in it, starts the brand list loading and
    /// takes the focus.
    /// </summary>
    /// <param name="name">The name to start with, so typing in the settings picker's <c>New...</c> row continues where it stopped.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="name"/> is null.</exception>
    public void Begin(string name) {
        ArgumentNullException.ThrowIfNull(name);
        refusal = string.Empty;
        isBusy = false;
        // Invalidates any search left over from an earlier opening before the fields are reset.
        searchVersion ++;
        Matches.Clear();
        ResetLibrary();
        // The backing fields are set directly rather than through the setters; the blanket Notify
        // below covers them.
        selectedKind = Kinds[0];
        selectedBrand = null;
        NameField.ClearMessage();
        // Must come before the name is set: the handler ignores text changes while closed, so this
        // order lets the initial name start a search.
        isOpen = true;
        NameField.Text = name.Trim();
        // The kept task lets the screen wait for the list; an earlier load still running drops its
        // result through brandVersion.
        loadingBrands = LoadBrandsAsync();
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes the dialog by any route that does not add a product.</summary>
    public void Close() {
        // Closing twice is a no-op, so Closed is raised once per opening.
        if (!isOpen) {
            return;
        }
        isOpen = false;
        refusal = string.Empty;
        // Bumped before the field is cleared, so a search in flight cannot fill suggestions into a
        // closed dialog.
        searchVersion ++;
        Matches.Clear();
        ResetLibrary();
        NameField.Clear();
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the library's suggestions without ending the entry, when any are open.
    /// </summary>
    /// <returns>Whether there was anything to close, so the caller knows Escape was consumed.</returns>
    public bool CloseSuggestions() {
        // Returns false when nothing is showing, so the caller can let Escape close the whole
        // dialog instead.
        if (!HasLibraryMatches) {
            return false;
        }
        suggestionsClosed = true;
        foreach (TradeInPickRow row in LibraryMatches) {
            row.IsHighlighted = false;
        }
        Notify(nameof(HasLibraryMatches));
        return true;
    }

    /// <summary>
    /// Moves the library-suggestion highlight, which the screen's chord keys reach when keyboard focus is not in the name field.
    /// </summary>
    /// <param name="direction">Negative for up; positive or zero for down.</param>
    public void Move(int direction) {
        if (!isOpen || !HasLibraryMatches) {
            return;
        }
        // Only Highlight decides which row becomes highlighted; a null result means none moved and
        // the view is not asked to scroll.
        TradeInPickRow? row = TradeInModalViewModel.Highlight(LibraryMatches, direction);
        if (row is not null) {
            HighlightMoved?.Invoke(this, row);
        }
    }

    /// <summary>Fills the name from a library suggestion and shows its history line instead.</summary>
    /// <param name="row">The suggestion row carrying a programme; must not be null.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="row"/> is null.</exception>
    public void UseLibrary(TradeInPickRow row) {
        ArgumentNullException.ThrowIfNull(row);
        // A row whose subject is not a library item, such as a catalogue product row, is ignored
        // here; Use handles those.
        if (!isOpen || row.Subject is not TradeInLibraryItem item) {
            return;
        }
        chosenLibrary = item;
        refusal = string.Empty;
        // Stops a pending search from bringing suggestions back over the chosen entry.
        searchVersion ++;
        Matches.Clear();
        LibraryMatches.Clear();
        // The try/finally makes sure the flag is cleared even if setting the text throws, or later
        // typing would never drop the choice.
        fillingName = true;
        try {
            NameField.Text = item.Name;
        } finally {
            fillingName = false;
        }
        Notify(string.Empty);
    }

    /// <summary>Lets the name go free again and searches afresh.</summary>
    public void ClearLibraryChoice() {
        if (!isOpen || chosenLibrary is null) {
            return;
        }
        chosenLibrary = null;
        refusal = string.Empty;
        Notify(string.Empty);
        // Nothing is filling the name here, so a new search is started by hand; the text itself
        // did not change.
        searching = SearchAsync(NameField.Text);
    }

    /// <summary>
    /// The name field's Enter: the highlighted suggestion when one is chosen, otherwise adds.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token for the add.</param>
    public async Task EnterAsync(CancellationToken cancellationToken = default) {
        if (!isOpen || isBusy) {
            return;
        }
        // A highlighted library suggestion takes Enter first; with none highlighted, Enter goes on
        // to the code check and then to adding.
        if (chosenLibrary is null && HasLibraryMatches) {
            TradeInPickRow? row = LibraryMatches.FirstOrDefault(candidate => candidate.IsHighlighted);
            if (row is not null) {
                UseLibrary(row);
                return;
            }
        }
        string typed = NameField.Text.Trim();
        // Example: "4006381333931" (13 digits) is asked of the library; "Pixel 8" or "1234567" (7
        // digits) goes straight to adding.
        if (chosenLibrary is null && LooksLikeCode(typed)) {
            // One press over a code the store carries by its own number, so the model and
            // serial number come along instead of being re-typed off the box.
            TradeInLibrarySuggestions answer = await AskLibraryAsync(typed, cancellationToken).ConfigureAwait(true);
            // The dialog may have closed while the library was being asked; in that case nothing
            // more is done.
            if (!isOpen) {
                return;
            }
            if (answer.Items.Count > 0) {
                ShowLibrary(answer);
                // A single hit is taken at once. With two or three, they are only shown and a
                // second Enter or pick is needed, and nothing is added.
                if (answer.Items.Count == 1) {
                    UseLibrary(LibraryMatches[0]);
                }
                return;
            }
        }
        // A code with no library hit is added as a hand-entered name made of its digits.
        await SubmitAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Adds the suggested product, as though the whole name had been typed.</summary>
    /// <param name="row">The suggestion row carrying the product; must not be null.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="row"/> is null.</exception>
    public void Use(TradeInPickRow row) {
        ArgumentNullException.ThrowIfNull(row);
        // Choosing an existing product closes without creating anything; Chosen carries the
        // catalogue's own product.
        if (!isOpen || row.Subject is not TradeInProduct product) {
            return;
        }
        // isOpen goes false before the field is cleared, so that clear starts no search. Chosen is
        // raised before Closed, the same order as a successful submit.
        isOpen = false;
        searchVersion ++;
        Matches.Clear();
        ResetLibrary();
        NameField.Clear();
        Notify(string.Empty);
        Chosen?.Invoke(this, product);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds the product the fields describe and closes the dialog.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token for the add.</param>
    /// <returns>Whether the product was added.</returns>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default) {
        // The busy check stops a second Enter or click from starting a second create while one is
        // running.
        if (!isOpen || isBusy) {
            return false;
        }
        refusal = string.Empty;
        string name = NameField.Text.Trim();
        if (name.Length == 0) {
            NameField.RequestFocus();
            // Refused locally without calling the catalogue; focus goes back to the name so it can
            // be typed.
            refusal = localiser.Text(TradeInStringKeys.ProductDialogNameRequired);
            Notify(string.Empty);
            return false;
        }
        isBusy = true;
        Notify(string.Empty);
        try {
            // A brand option whose key is not a Guid counts as no brand.
            Guid? brand = selectedBrand?.Key is Guid known ? known : null;
            TradeInLibraryItem? item = chosenLibrary;
            // A library entry is created from its identifier alone; the typed name, kind and brand
            // are not sent on that path.
            TradeInProductCreation creation = item is not null
                ? await catalogue.CreateFromLibraryAsync(item.ItemUid, cancellationToken).ConfigureAwait(true)
                : await catalogue.CreateAsync(name, selectedKind.Type, brand, cancellationToken).ConfigureAwait(true);
            TradeInProduct? created = creation.Product;
            if (created is null) {
                // A message from the catalogue wins over the localised text for the refusal code;
                // unknown codes fall to the generic failure line.
                refusal = creation.Message.Length > 0 ? creation.Message : creation.Refusal switch {
                    TradeInProductRefusal.Denied => localiser.Text(TradeInStringKeys.ProductDialogDenied),
                    TradeInProductRefusal.NameRequired => localiser.Text(TradeInStringKeys.ProductDialogNameRequired),
                    TradeInProductRefusal.NoUnit => localiser.Text(TradeInStringKeys.ProductDialogNoUnit),
                    TradeInProductRefusal.NotATradeInDevice => localiser.Text(TradeInStringKeys.ProductDialogLibraryNotDevice, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = chosenLibrary?.Name ?? name }),
                    _ => localiser.Text(TradeInStringKeys.ProductDialogFailed),
                };
                return false;
            }
            // On success the dialog is closed before the events, so a Chosen handler sees it
            // already closed.
            isOpen = false;
            isBusy = false;
            searchVersion ++;
            Matches.Clear();
            ResetLibrary();
            NameField.Clear();
            Notify(string.Empty);
            Chosen?.Invoke(this, created);
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        } finally {
            // Runs on every exit, including refusals and exceptions thrown by the catalogue; the
            // exceptions themselves are not caught.
            isBusy = false;
            Notify(string.Empty);
        }
    }

    private async Task LoadBrandsAsync() {
        int mine = ++brandVersion;
        IReadOnlyList<TradeInBrand> brands;
        try {
            // Not cancellable; only InvalidOperationException is treated as "no brands" and leaves
            // the list as it was. Other exceptions fault the task kept in LoadingBrands.
            brands = await catalogue.BrandsAsync(CancellationToken.None).ConfigureAwait(true);
        } catch (InvalidOperationException) {
            return;
        }
        // A later load or a closed dialog wins; this result is discarded.
        if (mine != brandVersion || !isOpen) {
            return;
        }
        // Matched by identifier rather than by the option's own equality, so a brand
        // chosen before this list arrived is still the selected one.
        object? keep = selectedBrand?.Key;
        BrandOptions.Clear();
        foreach (TradeInBrand brand in brands) {
            BrandOptions.Add(new PickerOption(brand.Uid, brand.Name, string.Empty));
        }
        // A previously chosen brand that is not in the new list becomes no brand.
        selectedBrand = keep is null
            ? null
            : BrandOptions.FirstOrDefault(option => Equals(option.Key, keep));
        Notify(nameof(SelectedBrand));
        // Whether the empty list means "no brands" or "nothing here" can change underneath
        // an open picker, which is what the note is for.
        Notify(nameof(BrandNoResults));
    }

    private async Task SearchAsync(string text) {
        // Taking the version first means any later keystroke, choice or close makes this pass
        // stale.
        int mine = ++searchVersion;
        string typed = text.Trim();
        // Empty input clears both lists at once with no delay and no catalogue call.
        if (typed.Length == 0) {
            Matches.Clear();
            LibraryMatches.Clear();
            Notify(nameof(HasMatches));
            Notify(nameof(HasLibraryMatches));
            return;
        }
        // The version is checked after the delay, so only the last keystroke in a burst reaches
        // the catalogue: typing "abc" quickly makes one query, not three.
        await Task.Delay(SearchDelayMilliseconds).ConfigureAwait(true);
        if (mine != searchVersion || !isOpen) {
            return;
        }
        // The library is asked in parallel with the product search, and not at all once an entry
        // is chosen.
        Task<TradeInLibrarySuggestions> asking = chosenLibrary is null
            ? AskLibraryAsync(typed, CancellationToken.None)
            : Task.FromResult(TradeInLibrarySuggestions.None);
        IReadOnlyList<TradeInProduct> found;
        try {
            found = await catalogue.SearchAsync(typed, MatchLimit, CancellationToken.None).ConfigureAwait(true);
        } catch (InvalidOperationException) {
            // Nothing found is the honest answer when the catalogue cannot be read; adding
            // still works, and a duplicate is corrected afterwards rather than risked here.
            found = Array.Empty<TradeInProduct>();
        }
        TradeInLibrarySuggestions suggestions = await asking.ConfigureAwait(true);
        // Checked again after both awaits because either query can take longer than the next
        // keystroke.
        if (mine != searchVersion || !isOpen) {
            return;
        }
        Matches.Clear();
        // Cut to MatchLimit even if the catalogue returns more than asked.
        foreach (TradeInProduct product in found.Take(MatchLimit)) {
            Matches.Add(new TradeInPickRow(product, TradeInText.ProductOf(localiser, product), string.Empty, string.Empty, actionLabel: UseLabel));
        }
        Notify(nameof(HasMatches));
        // An entry chosen while this pass was running keeps its suggestions hidden.
        if (chosenLibrary is null) {
            ShowLibrary(suggestions);
        }
    }

    private async Task<TradeInLibrarySuggestions> AskLibraryAsync(string typed, CancellationToken cancellationToken) {
        try {
            return await catalogue.SearchLibraryAsync(typed, MatchLimit, cancellationToken).ConfigureAwait(true);
        } catch (InvalidOperationException) {
            // A library that cannot be read is the same answer as one with nothing in it:
            // the customer's own programme entry stands either way.
            return TradeInLibrarySuggestions.None;
        }
    }

    private void ShowLibrary(TradeInLibrarySuggestions suggestions) {
        LibraryMatches.Clear();
        libraryHeader = suggestions.HeaderText;
        // Fresh suggestions reopen the list even after an earlier Escape.
        suggestionsClosed = false;
        foreach (TradeInLibraryItem item in suggestions.Items.Take(MatchLimit)) {
            LibraryMatches.Add(new TradeInPickRow(item, item.Name, item.Detail, item.MarkText, actionLabel: UseLabel));
        }
        Notify(nameof(HasLibraryMatches));
        Notify(nameof(LibraryHeader));
    }

    /// <summary>
    /// Does not notify; every caller raises its own change notification afterwards.
    /// </summary>
    private void ResetLibrary() {
        chosenLibrary = null;
        suggestionsClosed = false;
        libraryHeader = string.Empty;
        LibraryMatches.Clear();
    }

    /// <summary>
    /// Whether the typed text looks like a manufacturer's product code rather than a
    /// half-typed name: the same length as a scan, and digits only.
    /// </summary>
    /// <remarks>
    /// The supplied scanner's chord ends with Enter, so a scan and a finished code are the
    /// same event; a name being typed stops being one at the first letter.
    /// </remarks>
    private static bool LooksLikeCode(string text) => text.Length is >= 8 and <= 14 && text.All(char.IsAsciiDigit);

    /// <summary>
    /// Refreshes every label and the kind choice's name; runs on construction and on
    /// each language change.
    /// </summary>
    protected override void Resolve() {
        Title = localiser.Text(TradeInStringKeys.ProductDialogTitle);
        NameLabel = localiser.Text(TradeInStringKeys.ProductDialogName);
        DidYouMeanLabel = localiser.Text(TradeInStringKeys.DidYouMean);
        KindLabel = localiser.Text(DeviceFromCustomerStringKeys.WhatItIs);
        BrandLabel = localiser.Text(TradeInStringKeys.ProductDialogBrand);
        OptionalText = localiser.Text(TradeInStringKeys.ProductDialogBrandOptional);
        BrandPlaceholder = localiser.Text(TradeInStringKeys.ProductDialogBrandPlaceholder);
        RequiredText = localiser.Text(CommonStringKeys.Required);
        Note = localiser.Text(TradeInStringKeys.ProductDialogNote);
        LibraryClearLabel = localiser.Text(TradeInStringKeys.ProductDialogLibraryClear);
        UseLabel = localiser.Text(TradeInStringKeys.UseProduct);
        AddLabel = localiser.Text(TradeInStringKeys.ProductDialogAdd);
        CancelLabel = localiser.Text(DeviceCaptureStringKeys.Cancel);
        EscapeKey = localiser.Text(DeviceCaptureStringKeys.KeyEscape);
        EnterKey = localiser.Text(DeviceCaptureStringKeys.KeyEnter);
        TradeInKindChoice[] kinds = TradeInDeviceTypes.Taken
            .Select(type => new TradeInKindChoice(type, localiser.Text(DeviceStringKeys.OfType(type))))
            .ToArray();
        // The kind list is only replaced when the localised names differ, so an unchanged language
        // keeps the same choice objects. The current kind is found again by type; First throws if
        // that type is no longer in TradeInDeviceTypes.Taken.
        if (!kinds.SequenceEqual(Kinds)) {
            DeviceType keep = selectedKind.Type;
            Kinds = kinds;
            selectedKind = kinds.First(kind => kind.Type == keep);
        }
    }
}
