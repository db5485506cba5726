using TalroVia.Application.Sales;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Searches the Setup catalogue from the top of the screen (editing policy S, section 5.24.5).
/// One box, live results as the manager types, <c>/</c> and <c>Ctrl+F</c> to open it, and Enter jumps to the
/// setting itself — opening its category, focusing and briefly highlighting it (section 5.24.6).
/// </summary>
public sealed class SettingsSearchViewModel : LocalisedViewModel
{
    /// <summary>How many results the panel shows.</summary>
    public const int MaximumResults = 12;

    private readonly ILocaliser localiser;
    private readonly Func<ISettingsSearchIndex> buildIndex;
    private readonly SetupNavigator navigator;

    /// <summary>
    /// Null until the first non-empty search, and again after Invalidate. It is built lazily so
    /// that it reflects the tiles and language at the moment of searching, not at construction.
    /// </summary>
    private ISettingsSearchIndex index;
    private bool isOpen;
    private string text = string.Empty;
    private int selectedIndex = -1;
    private IReadOnlyList<SettingsSearchResultViewModel> results = Array.Empty<SettingsSearchResultViewModel>();

    /// <summary>Initialises a new instance of the <see cref="SettingsSearchViewModel"/> class.</summary>
    /// <param name="localiser">The localiser.</param>
    /// <param name="buildIndex">Builds the index — builds a tile view on demand, since the user may change their tiles.</param>
    /// <param name="navigator">Moves between pages and highlights settings.</param>
    /// <param name="language">The interface language. Rebuilds the results so they read in the new language at once.</param>
    public SettingsSearchViewModel(ILocaliser localiser, Func<ISettingsSearchIndex> buildIndex, SetupNavigator navigator, IInterfaceLanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(buildIndex);
        ArgumentNullException.ThrowIfNull(navigator);
        this.localiser = localiser;
        this.buildIndex = buildIndex;
        this.navigator = navigator;
        // Only the focus-search command is registered here, so KeyHint always reads the label of
        // that one command.
        PageKeys = new PageKeys(localiser, "setup", new[] { SalesCommand.SetupSearch });
        // A keyboard change can rebind the focus-search key, so the labels are refreshed to keep
        // the on-screen hint in step.
        localiser.Keyboard.Changed += (_, _) =>
        {
            RefreshKeys();
        };

        // Empty until first resolved, so the base's construction pass has nothing to write to.
        Placeholder = string.Empty;
        ClearLabel = string.Empty;
        BoxName = string.Empty;
        ResultsName = string.Empty;
        Header = string.Empty;
        CountText = string.Empty;
        NoneHeading = string.Empty;
        NoneText = string.Empty;
        FootText = string.Empty;
        // Fills every label in the current language before the view first binds, so nothing shows
        // blank.
        Resolve();

        if (language is not null)
        {
            // With no language source, the results and labels stay in the language they were first
            // resolved in.
            language.LanguageChanged += (_, _) =>
            {
                // The page names, group names, setting names and their keywords all change language.
                Invalidate();
                // The index is dropped first so that the search below rebuilds it from words in
                // the new language. An empty box skips the search, since it would only clear what
                // is already clear.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Search();
                }

                // Runs after the search so the count and the "nothing found" heading use the fresh
                // results.
                Refresh();
            };
        }
    }

    /// <summary>Gets or sets the text being searched for.</summary>
    /// <remarks>Setting it searches — there is no search button, the results appear as the manager types (section 5.24.5).</remarks>
    public string Text
    {
        get => text;
        set
        {
            // Null is treated as empty, so the box never holds null and the whitespace checks
            // elsewhere need no null guard.
            var next = value ?? string.Empty;
            // The comparison is ordinal, so a change of case alone ("Tax" to "tax") still counts
            // as new text and searches again.
            if (string.Equals(text, next, StringComparison.Ordinal))
            {
                return;
            }

            text = next;
            Notify();
            // Notify comes before Search, so the box's own binding updates before the results list
            // is swapped.
            Search();
        }
    }

    /// <summary>Gets a value indicating whether the results list is shown.</summary>
    public bool IsOpen
    {
        get => isOpen;
        private set
        {
            if (isOpen != value)
            {
                isOpen = value;
                Notify();
            }
        }
    }

    /// <summary>Gets the results for the current text.</summary>
    public IReadOnlyList<SettingsSearchResultViewModel> Results
    {
        get => results;
        private set
        {
            // Every derived property is announced along with the list, because none of them raises
            // its own change.
            results = value;
            Notify();
            Notify(nameof(HasResults));
            Notify(nameof(ShowNoResults));
            Notify(nameof(CountText));
        }
    }

    /// <summary>Gets the position <see cref="OpenSelected"/> activates, or -1 when there are no results.</summary>
    public int SelectedIndex => selectedIndex;

    /// <summary>Gets a value indicating whether there are results to show.</summary>
    public bool HasResults => results.Count > 0;

    /// <summary>Gets a value indicating whether nothing matches a non-empty search.</summary>
    public bool ShowNoResults => results.Count == 0 && !string.IsNullOrWhiteSpace(text);

    /// <summary>Gets the prompt shown in the empty box.</summary>
    public string Placeholder { get; private set; }

    /// <summary>Gets the key that opens the box — shown as a hint on the screen itself (section 5.16.28).</summary>
    public string KeyHint => PageKeys.Label(SalesCommand.SetupSearch);

    /// <summary>Gets the box's key labels.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>Gets the "Clear search" button's tooltip.</summary>
    public string ClearLabel { get; private set; }

    /// <summary>Gets the search box's accessible name.</summary>
    public string BoxName { get; private set; }

    /// <summary>Gets the results list's accessible name.</summary>
    public string ResultsName { get; private set; }

    /// <summary>Gets the panel's heading — "Results for…".</summary>
    public string Header { get; private set; }

    /// <summary>Gets the count line — "5 matching settings".</summary>
    public string CountText { get; private set; }

    /// <summary>Gets the empty state's heading.</summary>
    public string NoneHeading { get; private set; }

    /// <summary>Gets the empty state's line.</summary>
    public string NoneText { get; private set; }

    /// <summary>Gets the panel's foot — how to use it.</summary>
    public string FootText { get; private set; }

    /// <summary>Drops the index, so the next search indexes the current tiles and their resolved words.</summary>
    /// <remarks>Called when the user reorders their tiles or the language changes.</remarks>
    public void Invalidate() => index = null;

    /// <summary>Empties the search box and closes the results.</summary>
    public void Clear() => Text = string.Empty;

    /// <summary>Closes the results without touching the text.</summary>
    public void Close() => IsOpen = false;

    /// <summary>Shows the results again when the text is still there — after the manager has looked at one (section 5.24.5).</summary>
    public void Reopen()
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            IsOpen = true;
        }
    }

    /// <summary>Moves the selection by <paramref name="delta"/>, keeping it inside the results.</summary>
    /// <param name="delta">The move — 1 down, -1 up.</param>
    public void MoveSelection(int delta)
    {
        // Without this guard, Clamp would receive a maximum of -1 below its minimum of 0 and
        // throw.
        if (results.Count == 0)
        {
            return;
        }

        // The selection stops at the ends rather than wrapping. For example, from position 0 with
        // a delta of -1 it stays at 0, and with 5 results and a delta of 1 it stops at 4.
        Select(Math.Clamp(selectedIndex + delta, 0, results.Count - 1));
    }

    /// <summary>Opens the selected result, when there is one.</summary>
    /// <returns><c>true</c> when a result was opened.</returns>
    public bool OpenSelected()
    {
        // -1 is the "no results" marker. The upper bound also covers a stale index left after the
        // list shrank.
        if (selectedIndex < 0 || selectedIndex >= results.Count)
        {
            return false;
        }

        Open(results[selectedIndex]);
        return true;
    }

    /// <summary>Opens one result — its page, with the setting highlighted — and clears the search box.</summary>
    /// <param name="result">The result.</param>
    public void Open(SettingsSearchResultViewModel result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Navigation happens first, then the box is cleared. Clearing also closes the panel and
        // empties Results, which drops the result passed in here.
        navigator.NavigateTo(result.Hit.Entry);
        Clear();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Placeholder = localiser.Text(SetupSearchStringKeys.Placeholder);
        ClearLabel = localiser.Text(SetupSearchStringKeys.Clear);
        BoxName = localiser.Text(SetupSearchStringKeys.BoxName);
        ResultsName = localiser.Text(SetupSearchStringKeys.ResultsName);
        Header = localiser.Text(SetupSearchStringKeys.Header);
        FootText = localiser.Text(SetupSearchStringKeys.Foot);
        // An empty count line is left when nothing matched, because the no-results panel takes its
        // place.
        CountText = results.Count == 0 ? string.Empty : localiser.Plural(SetupSearchStringKeys.Found, results.Count);
        // The query is trimmed so that stray spaces typed around it do not appear in the heading.
        NoneHeading = localiser.Text(SetupSearchStringKeys.NoneHeading, new Dictionary<string, string>
        {
            ["query"] = text.Trim()
        });
        NoneText = localiser.Text(SetupSearchStringKeys.NoneText);
    }

    private void Search()
    {
        // Searching nothing shows nothing — there is no "every setting" list (section 5.24.5).
        if (string.IsNullOrWhiteSpace(text))
        {
            // The selection is reset before Results is replaced, so SelectedIndex is never left
            // pointing past an empty list.
            selectedIndex = -1;
            Results = Array.Empty<SettingsSearchResultViewModel>();
            IsOpen = false;
            Notify(nameof(SelectedIndex));
            // The count and heading words are refreshed even here, so that they do not keep
            // describing the previous query.
            ResolveWords();
            return;
        }

        // The first non-empty search after construction or Invalidate builds the index. Later
        // searches reuse it.
        index ??= buildIndex();
        var hits = index.Search(text, MaximumResults);
        var shown = new List<SettingsSearchResultViewModel>(hits.Count);
        // Every row except the first is told it has one above it, for example so it can draw a
        // divider. Position 0 gets false.
        shown.AddRange(hits.Select((hit, position) => new SettingsSearchResultViewModel(localiser, hit, position > 0)));

        // The list is wrapped read-only so the view cannot change it behind the selection
        // bookkeeping.
        Results = shown.AsReadOnly();
        ResolveWords();
        // Selection is set after Results, because Select walks the new rows. The first hit is
        // selected so that Enter opens it straight away.
        Select(results.Count > 0 ? 0 : -1);
        IsOpen = true;
    }

    /// <summary>Writes the words that name the query and the count — the rows themselves are built once and own their own.</summary>
    private void ResolveWords()
    {
        CountText = results.Count == 0 ? string.Empty : localiser.Plural(SetupSearchStringKeys.Found, results.Count);
        NoneHeading = localiser.Text(SetupSearchStringKeys.NoneHeading, new Dictionary<string, string>
        {
            ["query"] = text.Trim()
        });
        Notify(nameof(CountText));
        Notify(nameof(NoneHeading));
    }

    private void Select(int position)
    {
        selectedIndex = position;
        // The flag is set on every row, so exactly one row, or none when the position is -1, is
        // marked selected.
        for (var i = 0; i < results.Count; i++)
        {
            results[i].IsSelected = i == position;
        }

        Notify(nameof(SelectedIndex));
    }
}
