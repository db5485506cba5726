/*
 * Runs a modal find-product window on top of the sales workspace. Typed text and filter choices
 * start a search through the host. The search runs on a worker task, and its answer is applied
 * through dispatch only while its generation number is still the newest. A filter version decides
 * whether the worker's pre-drawn plan can be shown or whether the landed answer must be
 * re-filtered with the current choices. Picker cursor moves decide the selection, which feeds the
 * details panel and the add command. Open must come before any search lands; Release clears every
 * choice and drops the answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Sales;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

// The whole find view: a modal window over the workspace with its own close.
// This class owns search + answer, the final filter pass, redraw, the right column,
// and appending the chosen row. Release drops the answer object, not just the cached rows.
public sealed partial class FindProductWindowViewModel : LocalisedViewModel, IDisposable
{
    /// <summary>
    /// Rows the viewport shows at once; RedrawSummary subtracts it from the row count, so 14 rows
    /// give a "5 more below" text and 9 or fewer give none.
    /// </summary>
    private const int RowsInView = 9;
    private readonly IFindProductHost host;
    /// <summary>
    /// Runs an action on the context that owns this state; the debounce timer, worker results and
    /// host filter events all pass through it before touching fields.
    /// </summary>
    private readonly Action<Action> dispatch;
    private readonly ILog log;
    /// <summary>
    /// Set by Open and cleared by Release; Land, Redraw and the delayed search all check it, so
    /// nothing is drawn into a closed window.
    /// </summary>
    private bool isOpen;
    /// <summary>
    /// Lets Dispose run once and stops a queued filter refresh that runs after disposal.
    /// </summary>
    private bool disposed;

    public FindProductWindowViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PackText packWords,
        ProductDetailsPanelViewModel details,
        IFindProductHost host,
        Action<Action> dispatch,
        ILog? log = null)
    {
        // Every dependency except the log is required; a missing log becomes NullLog.Instance, so
        // later log writes need no null check.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(packWords);
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(dispatch);
        Localiser = localiser;
        Formatter = formatter;
        PackWords = packWords;
        Details = details;
        this.host = host;
        this.dispatch = dispatch;
        this.log = log ?? NullLog.Instance;
        // The picker is created here in window mode; any change of its SelectedIndex runs
        // UpdateSelection, so each cursor move re-evaluates the selection, the primary label and
        // the details panel.
        Picker = new ProductPickerViewModel(localiser, formatter, packWords, inWindow: true);
        Picker.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ProductPickerViewModel.SelectedIndex)) UpdateSelection(); };
        // A variant picked in the right-hand details column moves the picker cursor through
        // ChooseOption.
        Details.OptionChosen += (_, variantUid) => ChooseOption(variantUid);
        // The host subscription is removed in Dispose; the handler itself defers its work through
        // dispatch.
        host.FilterValuesPublished += OnFilterValuesPublished;
        // Fills every localised caption before first use; it also builds the filter lists from the
        // host's current values through RebuildFilterLists.
        Resolve();
    }

    public void Dispose()
    {
        // Repeated calls return early, and only the host event is detached.
        if (disposed) return;
        disposed = true;
        host.FilterValuesPublished -= OnFilterValuesPublished;
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public PackText PackWords { get; }
    public ProductPickerViewModel Picker { get; }
    public ProductDetailsPanelViewModel Details { get; }
    public bool IsOpen => isOpen;

    public event EventHandler? FocusSearchRequested;

    private string text = string.Empty;
    /// <summary>
    /// Debounce for typed text; ScheduleSearch skips it when the trimmed text is empty, unless the
    /// change came from a price field.
    /// </summary>
    public TimeSpan SearchDelay { get; set; } = TimeSpan.FromMilliseconds(100);
    public string SearchText
    {
        get => text;
        set
        {
            // Null becomes empty, and an ordinal match returns early, so setting the same text
            // again neither notifies nor schedules a search.
            var next = value ?? string.Empty;
            if (string.Equals(text, next, StringComparison.Ordinal)) return;
            text = next;
            Notify(nameof(SearchText));
            ScheduleSearch();
        }
    }

    public string Title { get; private set; } = string.Empty;
    public string Subtitle { get; private set; } = string.Empty;
    public string SearchHint { get; private set; } = string.Empty;
    public string SearchName { get; private set; } = string.Empty;
    public string CategoryHeading { get; private set; } = string.Empty;
    public string BrandHeading { get; private set; } = string.Empty;
    public string InStockLabel { get; private set; } = string.Empty;
    public string PriceHeading { get; private set; } = string.Empty;
    public string PriceFromHint { get; private set; } = string.Empty;
    public string PriceToHint { get; private set; } = string.Empty;
    public string PriceFromName { get; private set; } = string.Empty;
    public string PriceToName { get; private set; } = string.Empty;
    public string AnyCategoryText { get; private set; } = string.Empty;
    public string AnyBrandText { get; private set; } = string.Empty;
    public string NoMatchesText { get; private set; } = string.Empty;
    public string ClearCategoryLabel { get; private set; } = string.Empty;
    public string ClearBrandLabel { get; private set; } = string.Empty;
    public string IdleText { get; private set; } = string.Empty;
    public string ClearLabel { get; private set; } = string.Empty;
    public string SortName { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string AddKeepLabel { get; private set; } = string.Empty;
    public string AddKeepKey { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;
    public string HintSelect { get; private set; } = string.Empty;
    public string HintOpen { get; private set; } = string.Empty;
    public string HintClose { get; private set; } = string.Empty;
    public string HintAdd { get; private set; } = string.Empty;
    public string DetailsName { get; private set; } = string.Empty;
    public string FiltersName { get; private set; } = string.Empty;
    public string UnitsHeading { get; private set; } = string.Empty;
    public string NothingSelected { get; private set; } = string.Empty;
    public string NothingSelectedHint { get; private set; } = string.Empty;
    public string LooksInHeading { get; private set; } = string.Empty;
    public IReadOnlyList<string> LooksInLeft { get; private set; } = [];
    public IReadOnlyList<string> LooksInRight { get; private set; } = [];
    public string RuleOrder { get; private set; } = string.Empty;
    public string RuleTypos { get; private set; } = string.Empty;
    public IReadOnlyList<string> SortChoices { get; private set; } = [];
    public string SummaryText { get; private set; } = string.Empty;
    public string UnitsNote { get; private set; } = string.Empty;
    public string NothingTitle { get; private set; } = string.Empty;
    public string NothingBody { get; private set; } = string.Empty;
    public string RefusedText { get; private set; } = string.Empty;
    public string MoreBelowText { get; private set; } = string.Empty;
    public string PrimaryLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Cancellation source of the one pending delay, or null; CancelPending cancels and disposes it
    /// before a new delay is made.
    /// </summary>
    private CancellationTokenSource? debounce;
    /// <summary>
    /// Last worker task started by BeginSearch; a search whose host work is null does not replace
    /// it.
    /// </summary>
    private Task pipeline = Task.CompletedTask;
    /// <summary>
    /// Incremented for each scheduled or immediate search and by Release; a delayed start or a
    /// worker result lands only if the number it captured still equals this.
    /// </summary>
    private int generation;
    /// <summary>
    /// Bumped on every filter change; BeginSearch captures it, and a mismatch in Land discards the
    /// worker's pre-drawn plan in favour of a fresh Redraw.
    /// </summary>
    private int filterVersion;
    private bool canSell;
    /// <summary>
    /// Set by Release and cleared by Land; while true, Move, Enter, Redraw and the family commands
    /// do nothing and the filter column is hidden.
    /// </summary>
    private bool rowsAreLastOpens;
    /// <summary>
    /// Last landed answer; Redraw re-filters this object locally for filter changes that need no
    /// new search.
    /// </summary>
    private FindProductAnswer answer = FindProductAnswer.None;
    /// <summary>
    /// Stored as the option key string; getters map it back to the current PickerOption
    /// case-insensitively.
    /// </summary>
    private string? categoryChoice;
    private string? brandChoice;
    private bool inStockOnly;
    /// <summary>
    /// Raw typed text; it is parsed only when Snapshot builds the filter state.
    /// </summary>
    private string priceFromText = string.Empty;
    private string priceToText = string.Empty;
    private int sortIndex;
    private string notice = string.Empty;
    private Selection selection = Selection.None;
    /// <summary>
    /// The landed answer after local filtering; its Units map row keys to device matches, which
    /// UpdateSelection and RedrawSummary read.
    /// </summary>
    private FindView view = new([], null, new Dictionary<Guid, DeviceTailMatch>(), 0);
    private readonly BatchCollection<FindCorrectionRow> suggestions = new();
    /// <summary>
    /// Last filter values taken from the host; RefreshFilterLists compares by reference, so only a
    /// new object rebuilds the lists.
    /// </summary>
    private FindFilterValues offered = FindFilterValues.Empty;
    private IReadOnlyList<PickerOption> categoryOptions = [];
    private IReadOnlyList<PickerOption> brandOptions = [];
    /// <summary>
    /// Picked option keys across all attribute groups; GroupChanged replaces only the keys of the
    /// group that changed.
    /// </summary>
    private readonly HashSet<string> optionPicks = new(StringComparer.Ordinal);
    private readonly HashSet<string> conditionPicks = new(StringComparer.Ordinal);
    private readonly HashSet<string> ptaPicks = new(StringComparer.Ordinal);
    /// <summary>
    /// Which device groups (condition, pta) exist; Land rebuilds the device groups only when this
    /// value changes.
    /// </summary>
    private FindDeviceFacts deviceFacts = new(false, false);
    private List<FindFilterGroup> optionGroups = [];
    private List<FindFilterGroup> deviceGroups = [];

    /// <summary>
    /// Builds a full filter snapshot on each read.
    /// </summary>
    public bool HasFilters => Snapshot().Narrows;

    private void OnFilterValuesPublished(object? sender, EventArgs e)
        => dispatch(() => { if (!disposed) RefreshFilterLists(); });

    public PickerOption? SelectedCategory
    {
        // Returns null when nothing is chosen or when the stored key is no longer among the
        // offered options.
        get => categoryChoice is null ? null
            : categoryOptions.FirstOrDefault(option => string.Equals((string)option.Key, categoryChoice, StringComparison.OrdinalIgnoreCase));
        set
        {
            // The setter stores the key and compares it ordinally, so a change in letter case
            // still counts as a change; with an empty search field the new category can start a
            // search.
            var key = value is null ? null : (string)value.Key;
            if (string.Equals(categoryChoice, key, StringComparison.Ordinal)) return;
            categoryChoice = key;
            FiltersChanged(startsFromFilters: true);
        }
    }

    public PickerOption? SelectedBrand
    {
        get => brandChoice is null ? null
            : brandOptions.FirstOrDefault(option => string.Equals((string)option.Key, brandChoice, StringComparison.OrdinalIgnoreCase));
        set
        {
            var key = value is null ? null : (string)value.Key;
            if (string.Equals(brandChoice, key, StringComparison.Ordinal)) return;
            brandChoice = key;
            FiltersChanged(startsFromFilters: true);
        }
    }

    public bool InStockOnly
    {
        get => inStockOnly;
        set
        {
            // Only re-filters the landed answer locally and keeps the selection; it never starts a
            // host search.
            if (inStockOnly == value) return;
            inStockOnly = value;
            FiltersChanged();
        }
    }

    public bool HasOptionGroups => optionGroups.Count > 0;
    public bool HasDeviceGroups => deviceGroups.Count > 0;

    /// <summary>
    /// The idle prompt shows only in an open window with current rows, no typed text, no filter
    /// that starts a search, no rows and no refusal.
    /// </summary>
    public bool ShowsIdle => isOpen && !rowsAreLastOpens && text.Trim().Length == 0 && !Snapshot().StartsSearch
        && Picker.Results.Count == 0 && !answer.IsRefused;
    public bool ShowsUnits => view.Units.Count > 0;
    public bool HasResults => !rowsAreLastOpens && Picker.HasResults;
    public bool ShowsFilterColumn => !rowsAreLastOpens;
    /// <summary>
    /// The nothing-found panel needs an empty picker and an answer that reports finding nothing,
    /// not just an empty filter result.
    /// </summary>
    public bool ShowsNothing => isOpen && !rowsAreLastOpens && Picker.Results.Count == 0 && answer.FoundNothing;
    public BatchCollection<FindCorrectionRow> Suggestions => suggestions;
    public bool HasSuggestions => suggestions.Count > 0;
    public bool IsRefused => answer.IsRefused;
    public bool HasMoreBelow => MoreBelowText.Length > 0;
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public bool HasSelection => selection.Kind != SelectionKind.None;
    public bool HasNoSelection => !HasSelection;
    public bool CanAct => HasSelection;
    public bool CanSell => canSell;
    /// <summary>
    /// Families and an empty cursor can't be added; the sell permission here is the value captured
    /// at Open.
    /// </summary>
    public bool CanAdd => canSell && selection.Kind is SelectionKind.Product or SelectionKind.Device;

    public string PriceFromText
    {
        get => priceFromText;
        set
        {
            // The raw value is compared before null is normalised; settle makes even an
            // empty-field price search wait SearchDelay, so each keystroke does not start its own
            // search.
            if (string.Equals(priceFromText, value, StringComparison.Ordinal)) return;
            priceFromText = value ?? string.Empty;
            FiltersChanged(startsFromFilters: true, settle: true);
        }
    }

    public string PriceToText
    {
        get => priceToText;
        set
        {
            if (string.Equals(priceToText, value, StringComparison.Ordinal)) return;
            priceToText = value ?? string.Empty;
            FiltersChanged(startsFromFilters: true, settle: true);
        }
    }

    // Only digits and the dot are kept; a text without digits is no price.
    private static decimal? ParsePrice(string typed)
    {
        // Example: "$1 250.50" keeps "1250.50" and parses to 1250.50; "abc" keeps nothing and
        // gives null; "1.2.3" fails TryParse and gives null; "12,5" becomes 125 because the comma
        // is dropped.
        var digits = new string(typed.Where(character => char.IsAsciiDigit(character) || character == '.').ToArray());
        return digits.Length > 0 && decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
            ? price
            : null;
    }

    public int SortIndex
    {
        get => sortIndex;
        set
        {
            // Clamped to the three SortChoices before the cast to FindSort in Snapshot: -1 becomes
            // 0 and 5 becomes 2.
            var next = Math.Clamp(value, 0, 2);
            if (sortIndex == next) return;
            sortIndex = next;
            FiltersChanged();
        }
    }

    /// <summary>
    /// The pick sets are copied, so a worker's filter state stays fixed when picks change later on
    /// the dispatch context.
    /// </summary>
    private FindFilterState Snapshot() => new(
        categoryChoice,
        brandChoice,
        inStockOnly,
        ParsePrice(priceFromText),
        ParsePrice(priceToText),
        new HashSet<string>(optionPicks, StringComparer.Ordinal),
        new HashSet<string>(conditionPicks, StringComparer.Ordinal),
        new HashSet<string>(ptaPicks, StringComparer.Ordinal),
        (FindSort)sortIndex);

    public IReadOnlyList<PickerOption> CategoryOptions => categoryOptions;
    public IReadOnlyList<PickerOption> BrandOptions => brandOptions;
    public IReadOnlyList<FindFilterGroup> OptionGroups => optionGroups;
    public IReadOnlyList<FindFilterGroup> DeviceGroups => deviceGroups;

    /// <summary>
    /// Chooses the total shown. With no text, only in-stock, condition or pta filters make the
    /// local ProductCount the total. With text, any narrowing filter does. Otherwise the search's
    /// TotalMatches is used, falling back to the local count. Example: text "case", no filters,
    /// TotalMatches 240 and 50 hits shown gives 240.
    /// </summary>
    private static int? TotalFor(FindProductAnswer found, FindFilterState filters, FindView shown)
        => (found.Text.Length == 0
                ? filters.InStockOnly || filters.Conditions.Count > 0 || filters.Ptas.Count > 0
                : filters.Narrows)
            ? shown.ProductCount
            : found.Search.TotalMatches ?? shown.ProductCount;

    // Schedules the search after SearchDelay, for the field and every filter; an empty field has no
    // delay. Both Picker and Suggestions are replaced only when a new search really lands.
    private void ScheduleSearch(bool settle = false)
    {
        // Any pending delay is dropped first and a new generation is claimed, so only the last
        // call's timer can start a search.
        CancelPending();
        var mine = ++generation;
        if (!settle && text.Trim().Length == 0)
        {
            // BeginSearch with immediate claims one more generation, so it also outdates the
            // number just taken.
            BeginSearch(immediate: true);
            return;
        }
        var wait = new CancellationTokenSource();
        debounce = wait;
        // The continuation runs on the thread pool; a cancelled delay stops there, and a finished
        // one hops through dispatch and starts only if no newer search or Release came in between.
        _ = Task.Delay(SearchDelay, wait.Token).ContinueWith(
            finished =>
            {
                if (finished.IsCanceled) return;
                dispatch(() => { if (mine == generation && isOpen) BeginSearch(); });
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Drops a scheduled search that has not started yet.</summary>
    private void CancelPending()
    {
        // The field is cleared before Cancel, so anything running during cancellation already sees
        // no pending delay.
        var wait = debounce;
        debounce = null;
        if (wait is null) return;
        wait.Cancel();
        wait.Dispose();
    }

    private void BeginSearch(bool immediate = false)
    {
        CancelPending();
        // Immediate searches claim their own generation; a delayed one reuses the number
        // ScheduleSearch claimed, which still matches only if nothing newer started.
        var mine = immediate ? ++generation : generation;
        var searched = text.Trim();
        var filters = Snapshot();
        var filtersAt = filterVersion;
        // With an empty field, the host gets a filter query only when the filters start a search;
        // a null work item means there is nothing to run, and Land shows an empty answer.
        var work = host.PrepareFind(searched, searched.Length == 0 && filters.StartsSearch ? FindFilters.ToQuery(filters) : null);
        if (work is null)
        {
            Land(mine, FindProductAnswer.None, filtersAt: filtersAt);
            return;
        }
        // The worker runs the host query, derives device facts, applies filters and lets the
        // picker prepare its rows off the dispatch context; any exception is carried into Land
        // instead of escaping the task.
        pipeline = Task.Run(() =>
        {
            FindProductAnswer? found = null;
            FindDeviceFacts? made = null;
            (FindView shown, PickerPlan drawn)? drawn = null;
            Exception? failure = null;
            try
            {
                found = work();
                made = FindFilters.DeviceFacts(found);
                var shown = FindFilters.Apply(found, filters);
                drawn = (shown, Picker.Prepare(shown.Hits, shown.Families, TotalFor(found, filters, shown), searched, 0));
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // found may still be null when failure is set; Land checks failure before it reads the
            // answer.
            dispatch(() => Land(mine, found!, made, drawn, filtersAt, failure));
        });
    }

    // Lands an answer only while it is still the newest search; the old rows stay until then.
    private void Land(int mine, FindProductAnswer found, FindDeviceFacts? made = null,
        (FindView shown, PickerPlan drawn)? drawn = null, int filtersAt = -1, Exception? failure = null)
    {
        // A stale or closed result is dropped; a failure is logged with only the exception type
        // name, and the previous rows and answer stay on screen.
        if (mine != generation || !isOpen) return;
        if (failure is not null)
        {
            log.Write(LogLevel.Error, "pos.find", "search-failed",
                LogField.Text("exception", failure.GetType().Name));
            return;
        }
        // From here the rows are current: the host receives the answer, filter lists may drop
        // choices no longer offered, and device groups are rebuilt only when the device facts
        // change.
        rowsAreLastOpens = false;
        answer = found ?? FindProductAnswer.None;
        host.ApplyFind(answer);
        RefreshFilterLists();
        var facts = made ?? FindFilters.DeviceFacts(answer);
        if (facts != deviceFacts)
        {
            deviceFacts = facts;
            RebuildDeviceGroups();
        }
        notice = string.Empty;
        // The pre-drawn plan is used only when the worker produced one and no filter changed since
        // it started; otherwise the answer is re-filtered with the current choices, without
        // keeping the selection.
        if (drawn is null || filtersAt != filterVersion)
        {
            Redraw(false);
            return;
        }
        view = drawn.Value.shown;
        Picker.Show(drawn.Value.drawn);
        AfterDraw();
    }

    private void FiltersChanged(bool startsFromFilters = false, bool settle = false)
    {
        // Every change bumps the version. With an empty field, filters flagged startsFromFilters
        // schedule a host search. Every other case re-filters the landed answer at once and keeps
        // the cursor.
        filterVersion++;
        Notify(nameof(HasFilters));
        if (startsFromFilters && isOpen && !rowsAreLastOpens && text.Trim().Length == 0)
        {
            ScheduleSearch(settle);
            Notify(nameof(ShowsIdle));
            return;
        }
        Redraw(keepSelection: true);
    }

    private void Redraw(bool keepSelection)
    {
        // Runs synchronously on the caller; it does nothing while closed or before the first
        // answer after Release.
        if (!isOpen || rowsAreLastOpens) return;
        var filters = Snapshot();
        view = FindFilters.Apply(answer, filters);
        Picker.Show(view.Hits, 0, keepSelection, view.Families, TotalFor(answer, filters, view), text.Trim());
        AfterDraw();
    }

    // Everything after Picker has settled for the current view: suggestions row, summary, selection.
    private void AfterDraw()
    {
        // Suggestions, then the summary (it reads the picker's rows), then the selection; the
        // notifications come last so bindings read the finished state.
        suggestions.ReplaceAll(answer.Suggestions.Select(SuggestionRow));
        RedrawSummary();
        UpdateSelection();
        Notify(nameof(HasResults));
        Notify(nameof(ShowsFilterColumn));
        Notify(nameof(ShowsIdle));
        Notify(nameof(ShowsNothing));
        Notify(nameof(HasSuggestions));
        Notify(nameof(IsRefused));
        Notify(nameof(ShowsUnits));
        Notify(nameof(HasFilters));
        Notify(nameof(NothingTitle));
        Notify(nameof(NothingBody));
    }

    private FindCorrectionRow SuggestionRow(SearchSuggestion each)
    {
        // Splits the localised sentence around the query so the view can set the query apart.
        // Example: "Did you mean phone case?" with query "phone case" gives "Did you mean ",
        // "phone case" and "?". If the query is not found, the whole sentence goes in the first
        // part.
        var sentence = Localiser.Text(FindWindowStringKeys.DidYouMean, new Dictionary<string, string> { ["query"] = each.Query });
        var at = sentence.IndexOf(each.Query, StringComparison.Ordinal);
        return new FindCorrectionRow(
            each.Query,
            at < 0 ? sentence : sentence[..at],
            at < 0 ? string.Empty : each.Query,
            at < 0 ? string.Empty : sentence[(at + each.Query.Length)..],
            CountWords(each.Count));
    }

    /// <summary>
    /// Plural form chosen by count, with the number formatted by the formatter.
    /// </summary>
    private string CountWords(int count) => Localiser.Plural(
        FindWindowStringKeys.ResultsCount, count, new Dictionary<string, string> { ["count"] = Formatter.Count(count) });

    public void RefreshFilterLists()
    {
        var next = host.FilterValues;
        // Same object means nothing changed; a new object rebuilds even if its contents are equal.
        if (ReferenceEquals(next, offered)) return;
        offered = next;
        RebuildFilterLists();
    }

    // A category or brand that is no longer offered is dropped; option groups are rebuilt from the offered values.
    private void RebuildFilterLists()
    {
        // Categories and brands use the name as both key and label; a chosen one missing from the
        // new lists (case-insensitive) is cleared without starting a search.
        var rules = StringComparer.OrdinalIgnoreCase;
        categoryOptions = [.. offered.Categories.Select(name => new PickerOption(name, name, string.Empty))];
        brandOptions = [.. offered.Brands.Select(name => new PickerOption(name, name, string.Empty))];
        if (categoryChoice is not null && !offered.Categories.Contains(categoryChoice, rules))
        {
            categoryChoice = null;
        }
        if (brandChoice is not null && !offered.Brands.Contains(brandChoice, rules))
        {
            brandChoice = null;
        }
        var fresh = new List<FindFilterGroup>();
        var offeredOptions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in offered.Attributes)
        {
            var options = new List<PickerOption>();
            foreach (var value in group.Values)
            {
                // Keys come from FindFilters.OptionKey with the group name, so equal values in two
                // groups get different keys; picks already held are re-checked in the rebuilt
                // group.
                var key = FindFilters.OptionKey(group.Name, value);
                offeredOptions.Add(key);
                options.Add(new PickerOption(key, value, string.Empty));
            }
            var found = MakeGroup(FindFilterKind.Option, group.Name, options);
            found.SetQuietly([.. options.Where(option => optionPicks.Contains((string)option.Key))]);
            fresh.Add(found);
        }
        // Выбор вне каталога не удерживает результат молча.
        optionPicks.IntersectWith(offeredOptions);
        // The old groups are replaced, not updated, so bindings receive new group objects.
        optionGroups = fresh;
        Notify(nameof(CategoryOptions));
        Notify(nameof(BrandOptions));
        Notify(nameof(SelectedCategory));
        Notify(nameof(SelectedBrand));
        Notify(nameof(OptionGroups));
        Notify(nameof(HasOptionGroups));
        Notify(nameof(HasFilters));
        // Device groups are rebuilt as well, so their localised labels follow a language change
        // made through Resolve.
        RebuildDeviceGroups();
    }

    // Две группы устройств, по включённому признаку; ключ группы — её вид.
    // Пункты состояния — постоянные ключи, не локализуемые метки.
    private void RebuildDeviceGroups()
    {
        var fresh = new List<FindFilterGroup>();
        // A group is offered only when the answer holds that fact; when a fact is absent its picks
        // are cleared, so a hidden group keeps no filter.
        if (deviceFacts.HasConditions)
        {
            PickerOption[] conditions = [
                new("new", Localiser.Text(FindWindowStringKeys.ConditionNew), string.Empty),
                new("used", Localiser.Text(FindWindowStringKeys.ConditionUsed), string.Empty)];
            var found = MakeGroup(FindFilterKind.Condition, Localiser.Text(FindWindowStringKeys.FilterCondition), conditions);
            found.SetQuietly([.. conditions.Where(option => conditionPicks.Contains((string)option.Key))]);
            fresh.Add(found);
        }
        else
        {
            conditionPicks.Clear();
        }
        if (deviceFacts.HasPta)
        {
            PickerOption[] ptas = [
                new("pta-yes", Localiser.Text(FindWindowStringKeys.PtaApproved), string.Empty),
                new("pta-no", Localiser.Text(FindWindowStringKeys.PtaNot), string.Empty)];
            var found = MakeGroup(FindFilterKind.Pta, Localiser.Text(FindWindowStringKeys.FilterPta), ptas);
            found.SetQuietly([.. ptas.Where(option => ptaPicks.Contains((string)option.Key))]);
            fresh.Add(found);
        }
        else
        {
            ptaPicks.Clear();
        }
        deviceGroups = fresh;
        Notify(nameof(DeviceGroups));
        Notify(nameof(HasDeviceGroups));
    }

    private FindFilterGroup MakeGroup(FindFilterKind kind, string heading, IReadOnlyList<PickerOption> options)
    {
        // Each group gets its own localised any, search, no-result and clear texts built from its
        // heading.
        var group = new FindFilterGroup(
            kind,
            heading,
            options,
            Localiser.Text(FindWindowStringKeys.FilterAny),
            Localiser.Text(FindWindowStringKeys.FilterSearch, new Dictionary<string, string> { ["name"] = heading }),
            Localiser.Text(PickerBoxStringKeys.NoResults),
            Localiser.Text(PickerBoxStringKeys.Clear, new Dictionary<string, string> { ["field"] = heading }));
        // The handler captures this group, so GroupChanged knows which picks to replace.
        group.Changed += (_, _) => GroupChanged(group);
        return group;
    }

    private void GroupChanged(FindFilterGroup group)
    {
        // Option picks, like category, may start a host search on an empty field; condition and
        // pta picks only re-filter locally. Example: picks Red (this colour group) and L (a size
        // group); choosing Blue leaves L and Blue.
        switch (group.Kind)
        {
            case FindFilterKind.Option:
                // Другой семьи строки держат свой набор, чистится только группа этой семьи.
                foreach (var key in group.Options.Select(option => (string)option.Key))
                {
                    optionPicks.Remove(key);
                }
                optionPicks.UnionWith(group.Keys);
                FiltersChanged(startsFromFilters: true);
                break;
            case FindFilterKind.Condition:
                conditionPicks.Clear();
                conditionPicks.UnionWith(group.Keys);
                FiltersChanged();
                break;
            default:
                ptaPicks.Clear();
                ptaPicks.UnionWith(group.Keys);
                FiltersChanged();
                break;
        }
    }

    private static void ResetGroups(IReadOnlyList<FindFilterGroup> groups)
    {
        // Clears each group's ticked options through SetQuietly; the pick sets are cleared
        // separately by the callers.
        foreach (var group in groups)
        {
            group.SetQuietly([]);
        }
    }

    // Open with the text behind, Release on close: a closed window keeps no rows, no answer.
    public void Open(string initialText)
    {
        // The window is marked open first so this search's Land is accepted; the sell permission
        // is captured once here, and the text is set directly so no debounce runs.
        isOpen = true;
        canSell = host.CanSell;
        notice = string.Empty;
        text = initialText ?? string.Empty;
        RefreshFilterLists();
        // An empty property name asks bindings to re-read every property.
        Notify(string.Empty);
        BeginSearch(immediate: true);
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Release()
    {
        // Closing and bumping the generation make any pending delay or in-flight worker drop its
        // result; the groups stay but are cleared, and the details panel is emptied.
        isOpen = false;
        CancelPending();
        generation++;
        text = string.Empty;
        notice = string.Empty;
        answer = FindProductAnswer.None;
        categoryChoice = null;
        brandChoice = null;
        inStockOnly = false;
        priceFromText = string.Empty;
        priceToText = string.Empty;
        sortIndex = 0;
        optionPicks.Clear();
        conditionPicks.Clear();
        ptaPicks.Clear();
        ResetGroups(optionGroups);
        ResetGroups(deviceGroups);
        view = new FindView([], null, new Dictionary<Guid, DeviceTailMatch>(), 0);
        suggestions.ReplaceAll([]);
        // Marks the rows as stale until the next answer lands, which blocks navigation and redraw.
        rowsAreLastOpens = true;
        selection = Selection.None;
        Details.ShowAsync(null);
        RedrawSummary();
        Notify(string.Empty);
    }

    public void Move(int delta)
    {
        // Cursor movement is ignored until a fresh answer lands.
        if (!rowsAreLastOpens) Picker.Move(delta);
    }

    // Opens or closes the family under the cursor.
    public bool OpenFamily() => !rowsAreLastOpens && Picker.OpenSelectedFamily();
    /// <summary>
    /// Both family commands return false while the rows are stale, without calling the picker.
    /// </summary>
    public bool CloseFamily() => !rowsAreLastOpens && Picker.CloseSelectedFamily();

    // Enter: a row the picker handles itself is activated, otherwise the selection is appended and the window closes.
    public bool Enter()
    {
        // Returns false only when the window can't act; a row the picker activates, such as a
        // family, keeps the window open.
        if (!isOpen || rowsAreLastOpens) return false;
        if (Picker.ActivateSelected()) return true;
        return Add(keepOpen: false);
    }

    // Appends the product or device under the cursor; when the host refuses, its AddNotice is shown in the window.
    public bool Add(bool keepOpen)
    {
        // Reads the host's live sell permission rather than the value captured at Open; families
        // and an empty cursor return false.
        if (!isOpen || !host.CanSell || selection.Kind is not (SelectionKind.Product or SelectionKind.Device))
        {
            return false;
        }
        ProductEntryOutcome outcome;
        // A device is added by its unit code; any other product goes through its result row.
        if (selection.Kind == SelectionKind.Device && selection.Device is { } device)
        {
            outcome = host.AddFoundDevice(device.Code);
        }
        else if (selection.Row is { } row)
        {
            outcome = host.AddFound(row);
        }
        else
        {
            return false;
        }
        // Returns true whenever the host was asked, even when it refused; a refusal shows the
        // host's notice, and the window closes only after Added without keepOpen.
        var done = outcome is ProductEntryOutcome.Added;
        notice = done ? string.Empty : host.AddNotice;
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        if (done && !keepOpen) host.CloseFind();
        return true;
    }

    public void CloseWindow() => host.CloseFind();

    public void ChooseSuggestion(string query)
    {
        // Sets the text field directly, so no debounce runs and the search starts at once; the
        // setter's notification is raised here by hand.
        if (string.IsNullOrEmpty(query)) return;
        text = query;
        Notify(nameof(SearchText));
        BeginSearch(immediate: true);
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ClearFilters()
    {
        // Fields are reset directly, not through their setters, so a single FiltersChanged call at
        // the end does the search or redraw.
        categoryChoice = null;
        brandChoice = null;
        inStockOnly = false;
        priceFromText = string.Empty;
        priceToText = string.Empty;
        optionPicks.Clear();
        conditionPicks.Clear();
        ptaPicks.Clear();
        ResetGroups(optionGroups);
        ResetGroups(deviceGroups);
        Notify(nameof(SelectedCategory));
        Notify(nameof(SelectedBrand));
        Notify(nameof(InStockOnly));
        Notify(nameof(PriceFromText));
        Notify(nameof(PriceToText));
        FiltersChanged(startsFromFilters: true);
    }

    /// <summary>
    /// Completes when the last worker task ends; that task has only queued its Land through
    /// dispatch, and a pending debounce is not covered.
    /// </summary>
    public Task WhenSettledAsync() => pipeline;

    protected override void Resolve()
    {
        // Every caption is read again from the localiser, so it also serves for a change of
        // language.
        Title = Localiser.Text(FindWindowStringKeys.Title);
        Subtitle = Localiser.Text(FindWindowStringKeys.Subtitle);
        SearchHint = Localiser.Text(FindWindowStringKeys.SearchHint);
        SearchName = Localiser.Text(FindWindowStringKeys.SearchName);
        CategoryHeading = Localiser.Text(FindWindowStringKeys.FilterCategory);
        BrandHeading = Localiser.Text(FindWindowStringKeys.FilterBrand);
        InStockLabel = Localiser.Text(FindWindowStringKeys.InStockOnly);
        PriceHeading = Localiser.Text(FindWindowStringKeys.FilterPrice, new Dictionary<string, string> { ["currency"] = MoneyAffix.From(Formatter).Text });
        PriceFromHint = Localiser.Text(FindWindowStringKeys.PriceFrom);
        PriceToHint = Localiser.Text(FindWindowStringKeys.PriceTo);
        PriceFromName = Localiser.Text(FindWindowStringKeys.PriceFromName);
        PriceToName = Localiser.Text(FindWindowStringKeys.PriceToName);
        ClearLabel = Localiser.Text(FindWindowStringKeys.ClearFilters);
        AnyCategoryText = Localiser.Text(FindWindowStringKeys.AnyCategory);
        AnyBrandText = Localiser.Text(FindWindowStringKeys.AnyBrand);
        NoMatchesText = Localiser.Text(PickerBoxStringKeys.NoResults);
        ClearCategoryLabel = Localiser.Text(PickerBoxStringKeys.Clear, new Dictionary<string, string> { ["field"] = CategoryHeading });
        ClearBrandLabel = Localiser.Text(PickerBoxStringKeys.Clear, new Dictionary<string, string> { ["field"] = BrandHeading });
        IdleText = Localiser.Text(FindWindowStringKeys.IdleHint);
        SortName = Localiser.Text(FindWindowStringKeys.SortLabel);
        CloseLabel = Localiser.Text(FindWindowStringKeys.Close);
        AddKeepLabel = Localiser.Text(FindWindowStringKeys.AddKeep);
        // The add-and-keep caption is built from the keyboard's chord for that command.
        AddKeepKey = SalesText.Chord(Localiser, Localiser.Keyboard.ChordFor(SalesCommand.FindProductAddAndKeep));
        EscapeKey = Localiser.Text(StringKeys.SalesKeyEscape);
        EnterKey = Localiser.Text(StringKeys.SalesKeyEnter);
        HintSelect = Localiser.Text(FindProductStringKeys.HintSelect);
        HintOpen = Localiser.Text(FindProductStringKeys.HintOpen);
        HintClose = Localiser.Text(FindProductStringKeys.HintClose);
        HintAdd = Localiser.Text(FindProductStringKeys.HintAdd);
        DetailsName = Localiser.Text(FindWindowStringKeys.DetailsName);
        FiltersName = Localiser.Text(FindWindowStringKeys.FiltersName);
        UnitsHeading = Localiser.Text(FindWindowStringKeys.UnitsHeading);
        NothingSelected = Localiser.Text(FindWindowStringKeys.NothingSelected);
        NothingSelectedHint = Localiser.Text(FindWindowStringKeys.NothingSelectedHint);
        LooksInHeading = Localiser.Text(FindWindowStringKeys.LooksIn);
        // Two columns of field names the search looks in, shown under LooksInHeading.
        LooksInLeft =
        [
            Localiser.Text(FindWindowStringKeys.LooksInName),
            Localiser.Text(FindWindowStringKeys.FilterCategory),
            Localiser.Text(FindWindowStringKeys.LooksInSku),
            Localiser.Text(FindWindowStringKeys.LooksInImei),
        ];
        LooksInRight =
        [
            Localiser.Text(FindWindowStringKeys.FilterBrand),
            Localiser.Text(FindWindowStringKeys.LooksInTags),
            Localiser.Text(FindWindowStringKeys.LooksInBarcode),
            Localiser.Text(FindWindowStringKeys.LooksInGeneric),
        ];
        RuleOrder = Localiser.Text(FindWindowStringKeys.RuleOrder);
        RuleTypos = Localiser.Text(FindWindowStringKeys.RuleTypos);
        RefusedText = Localiser.Text(FindWindowStringKeys.Refused);
        // Order matches SortIndex 0 to 2 and the cast to FindSort in Snapshot.
        SortChoices =
        [
            Localiser.Text(FindWindowStringKeys.SortBest),
            Localiser.Text(FindWindowStringKeys.SortPrice),
            Localiser.Text(FindWindowStringKeys.SortName),
        ];
        // The picker, details, filter lists and summary are localised again after the captions.
        Picker.Refresh();
        Details.Refresh();
        RebuildFilterLists();
        RedrawSummary();
    }

    private void UpdateSelection()
    {
        // A row key found in view.Units is a device. Otherwise a family or show-all row is a
        // family, using its FamilyUid or the key itself. A row the picker can find is a product,
        // and anything else is None.
        var chosen = Picker.SelectedRowKey is { } target && Picker.SelectedKind is { } kind
            ? view.Units.TryGetValue(target, out var unit)
                ? new Selection(SelectionKind.Device, unit.ProductUid, unit.UnitUid, default, unit)
                : kind is SearchRowKind.Family or SearchRowKind.ShowAll
                    ? new Selection(
                        SelectionKind.Family,
                        Picker.Results.FirstOrDefault(row => row.RowKey == target && row.Kind == kind)?.FamilyUid ?? target,
                        null, default, null)
                    : Picker.Find(target) is { } found ? new Selection(SelectionKind.Product, found.Uid, null, found, null) : Selection.None
            : Selection.None;
        selection = chosen;
        PrimaryLabel = PrimaryText(chosen);
        Notify(nameof(HasSelection));
        Notify(nameof(HasNoSelection));
        Notify(nameof(PrimaryLabel));
        Notify(nameof(CanAct));
        Notify(nameof(CanAdd));
        Notify(nameof(CanSell));
        // The details panel follows every selection change and is cleared when nothing is
        // selected.
        Details.ShowAsync(chosen.Kind != SelectionKind.None ? chosen.ProductUid : null, chosen.UnitUid);
    }

    /// <summary>
    /// The first matching arm wins. A device, then a family. Then a product with option words,
    /// joined by the variant separator. Then a product in a non-base pack, named with the pack's
    /// unit and factor (for example a box of 12). Then a product by name, else the add-nothing
    /// text.
    /// </summary>
    private string PrimaryText(Selection chosen) => chosen.Kind switch
    {
        SelectionKind.Device => Localiser.Text(FindWindowStringKeys.AddDevice),
        SelectionKind.Family => Localiser.Text(FindWindowStringKeys.OpenOptions),
        SelectionKind.Product when chosen.Row is { } row && row.OptionWords.Count > 0
            => Localiser.Text(FindWindowStringKeys.AddNamed,
                new Dictionary<string, string> { ["name"] = string.Join(Localiser.Text(SalesEntryStringKeys.VariantSeparator), row.OptionWords) }),
        SelectionKind.Product when chosen.Row?.Pack is { } pack && !pack.IsBase
            => Localiser.Text(FindWindowStringKeys.AddPack, new Dictionary<string, string> { ["pack"] = PackWords.PillName(pack.UnitCode), ["count"] = Formatter.Count(pack.Factor) }),
        SelectionKind.Product when chosen.Row is { } row
            => Localiser.Text(FindWindowStringKeys.AddNamed, new Dictionary<string, string> { ["name"] = row.Name }),
        _ => Localiser.Text(FindWindowStringKeys.AddNothing),
    };

    // A variant chosen in the details panel: select its row, or open its family first and then select it.
    private void ChooseOption(Guid variantUid)
    {
        // When the variant is not a visible row, the family in the current view holding it is
        // opened first and the variant is selected again.
        if (Picker.Select(variantUid)) return;
        var family = view.Families?.FirstOrDefault(each => each.Options.Any(option => option.Uid == variantUid));
        if (family is null) return;
        Picker.Activate(family.Uid);
        Picker.Select(variantUid);
    }

    // Result count with open families, the rows below the viewport, the units note and the empty-state texts.
    private void RedrawSummary()
    {
        // Counts expanded family rows for the "families open" suffix.
        var open = Picker.Results.Count(row => row is { Kind: SearchRowKind.Family, IsExpanded: true });
        var count = view.ProductCount;
        // When every product in the view is a device unit, the device plural is used. Example: 3
        // units among 3 products gives device words, while 3 units among 5 products gives result
        // words for the picker's total.
        var products = view.Units.Count > 0 && view.Units.Count == count
            ? Localiser.Plural(FindWindowStringKeys.DevicesCount, count, new Dictionary<string, string> { ["count"] = Formatter.Count(count) })
            : CountWords(Picker.TotalMatches ?? count);
        // No rows is the zero count; open families are added after the count.
        SummaryText = Picker.Results.Count == 0
            ? CountWords(0)
            : open > 0
                ? products + Localiser.Text(FindWindowStringKeys.SummaryJoin) +
                    Localiser.Plural(FindWindowStringKeys.FamiliesOpen, open, new Dictionary<string, string> { ["count"] = Formatter.Count(open) })
                : products;
        // Example: 14 rows in the picker give 5 hidden rows and a "more below" text.
        var hidden = Picker.Results.Count - RowsInView;
        MoreBelowText = hidden > 0
            ? Localiser.Text(FindWindowStringKeys.MoreBelow, new Dictionary<string, string> { ["count"] = Formatter.Count(hidden) })
            : string.Empty;
        // One unit gets a plain note; several get a note naming the count and the trimmed typed
        // text.
        UnitsNote = view.Units.Count switch
        {
            0 => string.Empty,
            1 => Localiser.Text(FindWindowStringKeys.UnitsNote),
            _ => Localiser.Text(FindWindowStringKeys.UnitsTie,
                new Dictionary<string, string> { ["count"] = Formatter.Count(view.Units.Count), ["tail"] = text.Trim() }),
        };
        // Nothing typed and a filter still set names the filters, not the query.
        var noQuery = text.Trim().Length == 0;
        // With an empty field the nothing-found texts speak of the filters; otherwise the title
        // quotes the trimmed query.
        NothingTitle = noQuery
            ? Localiser.Text(FindWindowStringKeys.NothingFiltersTitle)
            : Localiser.Text(FindWindowStringKeys.NothingTitle, new Dictionary<string, string> { ["query"] = text.Trim() });
        NothingBody = Localiser.Text(noQuery ? FindWindowStringKeys.NothingFiltersBody : FindWindowStringKeys.NothingBody);
        Notify(nameof(SummaryText));
        Notify(nameof(MoreBelowText));
        Notify(nameof(HasMoreBelow));
        Notify(nameof(UnitsNote));
    }

    // What the cursor is on.
    private enum SelectionKind
    {
        None,
        Product,
        Family,
        Device,
    }

    /// <summary>
    /// ProductUid is set for every kind but None; UnitUid and Device belong to device selections,
    /// Row to product selections.
    /// </summary>
    private readonly record struct Selection(SelectionKind Kind, Guid ProductUid, Guid? UnitUid, ProductHit? Row, DeviceTailMatch? Device)
    {
        /// <summary>
        /// The None value has an empty Guid and no row, unit or device.
        /// </summary>
        internal static Selection None { get; } = new(SelectionKind.None, Guid.Empty, null, null, null);
    }
}
