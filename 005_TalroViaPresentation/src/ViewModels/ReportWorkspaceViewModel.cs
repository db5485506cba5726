using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Core.Input;
using TalroVia.Presentation.Views;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One filter sheet control: what it asks (Kind and Label) and what it holds.
/// Raises Changed so the sheet can refresh its active count.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ReportFilterSpec : INotifyPropertyChanged
{
    public string Key { get; }
    public string Label { get; }
    public ReportFilterKind Kind { get; }
    public string? AnyText { get; }

    /// <summary>True when the choices are drawn as chips instead of a list.</summary>
    public bool AsChips { get; init; }

    /// <summary>True for a required filter.</summary>
    public bool IsRequired { get; init; }

    public string? Affix { get; init; }

    public IInputRule? Rule { get; init; }

    private readonly List<ReportFilterChoice> _choices = [];

    public IReadOnlyList<ReportFilterChoice> Choices => _choices;

    ReportFilterChoice? _selected;

    /// <summary>Single choice: which answer the click picked.</summary>
    public ReportFilterChoice? SelectedChoice
    {
        get => _selected;
        set
        {
            // Only single choice filters take a pick, and null or the current pick is ignored, so
            // a click can never leave the filter with nothing chosen.
            if (Kind != ReportFilterKind.SingleChoice || value is null || ReferenceEquals(_selected, value)) return;
            _selected = value;
            // Checking each row fires OnChoiceChanged; the guard stops that handler from
            // re-entering this setter or raising once per row.
            _suppress = true;
            try
            {
                foreach (var choice in _choices)
                {
                    // Exactly one row stays checked: the picked one.
                    choice.IsChecked = ReferenceEquals(choice, value);
                }
            }
            finally
            {
                _suppress = false;
            }
            Raise(nameof(SelectedChoice));
        }
    }

    string? _from;

    /// <summary>Date or Range: the from end.</summary>
    public string? From
    {
        get => _from;
        set
        {
            if (!string.Equals(_from, value, System.StringComparison.Ordinal))
            {
                _from = value;
                Raise(nameof(From));
            }
        }
    }

    string? _to;

    /// <summary>Date or Range: the up-to end.</summary>
    public string? To
    {
        get => _to;
        set
        {
            if (!string.Equals(_to, value, System.StringComparison.Ordinal))
            {
                _to = value;
                Raise(nameof(To));
            }
        }
    }

    string? _text;

    /// <summary>Text: what was typed.</summary>
    public string? Text
    {
        get => _text;
        set
        {
            if (!string.Equals(_text, value, System.StringComparison.Ordinal))
            {
                _text = value;
                Raise(nameof(Text));
            }
        }
    }

    /// <summary>
    /// The single choice "any" row has an empty Value, so picking it counts as inactive. A
    /// checklist counts as active only when some row is unchecked, since all checked means no
    /// narrowing.
    /// </summary>
    public bool IsActive => Kind switch
    {
        ReportFilterKind.SingleChoice => _selected is { Value.Length: > 0 },
        ReportFilterKind.MultiChoice => _choices.Any(choice => !choice.IsChecked),
        ReportFilterKind.Range or ReportFilterKind.Date => !string.IsNullOrWhiteSpace(_from) || !string.IsNullOrWhiteSpace(_to),
        ReportFilterKind.Search => _found is not null,
        _ => !string.IsNullOrWhiteSpace(_text),
    };

    /// <summary>The chosen answer's words, for single choice and search filters.</summary>
    public string? ChosenText => Kind switch
    {
        ReportFilterKind.SingleChoice => _selected is { Value.Length: > 0 } ? _selected.Text : null,
        ReportFilterKind.Search => _found?.Text,
        _ => null,
    };

    /// <summary>The sheet's wording, set when the sheet is populated.</summary>
    public ReportFrameText? Words { get; internal set; }

    /// <summary>
    /// Search only: looks up options for what was typed, after TypingPause.
    /// </summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<ReportFilterOption>>>? Search { get; init; }

    /// <summary>Search only: product picking for the filter's typing field.</summary>
    public IProductPicking? ProductPicking { get; init; }

    /// <summary>Search only: shown where a typed search finds nothing.</summary>
    public string? NoMatchesText { get; init; }

    /// <summary>Search only: the text of the button that clears the chosen row.</summary>
    public string? ClearText { get; init; }

    /// <summary>
    /// Typing pause before a lookup runs, so each keystroke does not start its own search.
    /// </summary>
    public static TimeSpan TypingPause { get; } = TimeSpan.FromMilliseconds(350);

    string? _searchQuery;
    CancellationTokenSource? _searchCancel;

    /// <summary>Search only: what the typing field binds to; typing starts the lookup.</summary>
    public string? SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (string.Equals(_searchQuery, value, System.StringComparison.Ordinal)) return;
            _searchQuery = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchQuery)));
            // Cancelling the earlier lookup means only the newest typed term can fill Matches.
            _searchCancel?.Cancel();
            _searchCancel = null;
            // Blank text or no lookup empties the list and starts nothing; the token was already
            // dropped above.
            if (Search is null || string.IsNullOrWhiteSpace(value))
            {
                Matches.Clear();
                return;
            }
            var cts = new CancellationTokenSource();
            _searchCancel = cts;
            // Trims only the term sent to the lookup; SearchQuery keeps the text exactly as typed.
            Searching = SearchAfterPauseAsync(value.Trim(), cts.Token);
        }
    }

    /// <summary>Search only: the matching rows the list shows.</summary>
    public ObservableCollection<PickerOption> Matches { get; } = [];

    /// <summary>Search only: settles once the latest lookup has run.</summary>
    public Task Searching { get; private set; } = Task.CompletedTask;

    async Task SearchAfterPauseAsync(string term, CancellationToken token)
    {
        try
        {
            // A newer keystroke cancels this delay, which throws and ends the lookup quietly in
            // the catch below.
            await Task.Delay(TypingPause, token).ConfigureAwait(true);
            var options = await Search!(term, token).ConfigureAwait(true);
            // The lookup may finish after being superseded; its results are dropped so they cannot
            // overwrite newer ones.
            if (token.IsCancellationRequested) return;
            Matches.Clear();
            foreach (var option in options)
            {
                // Records each shown option by its value, so Restore can bring back its words
                // after a pick.
                _known[option.Value] = option;
                Matches.Add(new(option.Value, option.Text, string.Empty));
            }
        }
        catch (OperationCanceledException) { }
    }

    ReportFilterOption? _found;

    /// <summary>Search only: the product picked (its id, and the words the list showed for it).</summary>
    public ProductPick? SelectedProduct
    {
        // Only a value that parses as a Guid yields a product; any other key reads as null here.
        get =>
            _found is not null && Guid.TryParse(_found.Value, out var uid)
                ? new(uid, _found.Text, string.Empty, [], string.Empty, string.Empty, null, null, null, false, default)
                : null;
        set =>
            SelectedMatch = value is null ? null : new(value.Uid.ToString("D"), value.Name, string.Empty);
    }

    /// <summary>
    /// Search only: the chosen row (its key and words), or null when nothing is chosen.
    /// Setting null clears the filter.
    /// </summary>
    public PickerOption? SelectedMatch
    {
        get =>
            _found is null ? null : new(_found.Value, _found.Text, string.Empty);
        set
        {
            if (Kind != ReportFilterKind.Search) return;
            // An option seen in a dropdown keeps its remembered words; otherwise a new option is
            // made from the row's key and title.
            var found = value?.Key is string key
                ? (_known.TryGetValue(key, out var option) ? option : new(key, value!.Title))
                : null;
            // Setting the same option again raises nothing.
            if (Equals(found, _found)) return;
            _found = found;
            Raise(nameof(SelectedMatch));
            if (!_suppress) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedProduct)));
        }
    }

    /// <summary>The options a Search dropdown has shown, so a choice can restore its words.</summary>
    readonly Dictionary<string, ReportFilterOption> _known = new(StringComparer.Ordinal);

    /// <summary>Chooses an option the caller already has, remembering its words.</summary>
    public void Choose(ReportFilterOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        _known[option.Value] = option;
        // Routes through Restore so the option is chosen without raising per property, and then
        // notifies once.
        Restore(new(Key, [option.Value]));
    }

    /// <summary>
    /// A value with no entries means "no filter" for every choice kind. A checklist with everything
    /// checked reads as empty, not as the full list.
    /// </summary>
    public ReportFilterValue Read() => Kind switch
    {
        ReportFilterKind.SingleChoice => new(Key, _selected is { Value.Length: > 0 } ? [_selected.Value] : []),
        ReportFilterKind.MultiChoice => new(Key,
            _choices.Any(choice => !choice.IsChecked) ? [.. _choices.Where(choice => choice.IsChecked).Select(choice => choice.Value)] : []),
        ReportFilterKind.Range or ReportFilterKind.Date => new(Key, [], From, To),
        ReportFilterKind.Search => new(Key, _found is not null ? [_found.Value] : []),
        _ => new(Key, [], null, null, Text),
    };

    public void Restore(ReportFilterValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _suppress = true;
        try
        {
            switch (Kind)
            {
                case ReportFilterKind.SingleChoice:
                    // An unknown or missing value falls back to the "any" row, when one exists,
                    // and otherwise to no pick.
                    _selected = _choices.FirstOrDefault(choice => value.Values.Count > 0 && choice.Value == value.Values[0])
                        ?? (_choices.Count > 0 && _choices[0].Value.Length == 0 ? _choices[0] : null);
                    foreach (var choice in _choices)
                    {
                        choice.IsChecked = ReferenceEquals(choice, _selected);
                    }
                    break;
                case ReportFilterKind.MultiChoice:
                    foreach (var choice in _choices)
                    {
                        // An empty list checks every row, which matches how Read writes "all
                        // checked".
                        choice.IsChecked = value.Values.Count == 0 || value.Values.Contains(choice.Value);
                    }
                    break;
                case ReportFilterKind.Range or ReportFilterKind.Date:
                    _from = value.From;
                    _to = value.To;
                    break;
                case ReportFilterKind.Search:
                    // A search value can only be restored if its option was seen before; otherwise
                    // the filter is cleared.
                    _found = value.Values.Count > 0 && _known.TryGetValue(value.Values[0], out var option) ? option : null;
                    break;
                default:
                    _text = value.Text;
                    break;
            }
        }
        finally
        {
            _suppress = false;
        }
        // An empty property name tells bindings that every property changed. That single notice
        // stands in for the per-field ones suppressed above.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// An empty value puts every kind back to its default: the "any" row, all rows checked, or
    /// blank.
    /// </summary>
    public void Reset() => Restore(new(Key, []));

    bool _suppress;

    /// <summary>Something the sheet should refresh for: the active count.</summary>
    public event System.EventHandler? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (_suppress) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    void OnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppress) return;
        // Checking a single choice row from the view is sent through SelectedChoice so the other
        // rows get unchecked. Unchecks and checklist rows are only reported.
        if (Kind == ReportFilterKind.SingleChoice && sender is ReportFilterChoice choice && choice.IsChecked && !ReferenceEquals(choice, _selected))
        {
            SelectedChoice = choice;
            return;
        }
        Raise();
    }

    public ReportFilterSpec(string key, string label, ReportFilterKind kind, IReadOnlyList<ReportFilterOption>? options = null, string? anyText = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
        Label = label;
        Kind = kind;
        AnyText = anyText;
        if (kind == ReportFilterKind.SingleChoice && !string.IsNullOrEmpty(anyText))
        {
            // A single choice filter with anyText gets a leading "any" row with an empty value,
            // checked at the start.
            _choices.Add(new(string.Empty, anyText, true));
        }
        foreach (var option in options ?? [])
        {
            // Checklist rows start checked, which means no narrowing; single choice rows start
            // unchecked.
            _choices.Add(new(option.Value, option.Text, kind == ReportFilterKind.MultiChoice));
        }
        // A single choice filter begins on its "any" row when it has one; otherwise nothing is
        // picked.
        _selected = kind == ReportFilterKind.SingleChoice && _choices.Count > 0 && _choices[0].Value.Length == 0 ? _choices[0] : null;
        foreach (var choice in _choices)
        {
            choice.PropertyChanged += OnChoiceChanged;
        }
    }
}

/// <summary>One tab in the Reports panel: a key plus its translated label.</summary>
[EditionFeature(Feature.Reporting)]
public sealed record ReportTabItem(string Key, string Label);
