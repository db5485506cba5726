using System.Linq;
using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One group of sheet controls under one heading.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record ReportFilterGroup(string Key, string Heading, IReadOnlyList<ReportFilterSpec> Filters);

/// <summary>
/// The filter sheet: the report's name and subtitle, one control per spec in its group,
/// and the count line above the list. Remembers the values it started with so Cancel can
/// put them back.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ReportFiltersViewModel : INotifyPropertyChanged
{
    readonly ReportFrameText text;
    bool isCounting;
    IReadOnlyList<ReportFilterValue> remembered = [];
    string countText = string.Empty;

    public ReportFiltersViewModel(ReportFrameText text, string reportName, IEnumerable<ReportFilterGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(groups);
        this.text = text;
        ReportName = reportName;
        Populate(groups);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? FiltersChanged;

    public event EventHandler? ApplyRequested;

    public event EventHandler? CloseRequested;

    public ReportFrameText Text => text;

    /// <summary>The report's own translated name, the sheet's title.</summary>
    public string ReportName
    {
        get;
        set
        {
            field = value;
            Notify(nameof(Subtitle));
        }
    }

    public IReadOnlyList<ReportFilterGroup> Groups { get; private set; } = [];

    /// <summary>
    /// Replaces the groups (empty ones are dropped) and remembers what their controls hold.
    /// </summary>
    public void Populate(IEnumerable<ReportFilterGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Unhooks the old specs first, so specs that are replaced no longer change this sheet's
        // count.
        foreach (var stale in Groups.SelectMany(group => group.Filters))
        {
            stale.Changed -= OnSpecChanged;
        }
        // Groups that have no filters are dropped, so they never show a heading.
        Groups = [.. groups.Where(group => group.Filters.Count > 0)];
        foreach (var fresh in Groups.SelectMany(group => group.Filters))
        {
            fresh.Words = text;
            fresh.Changed += OnSpecChanged;
        }
        // Whatever the new controls hold becomes what Cancel puts back.
        Begin();
        Notify(nameof(Groups));
        Notify(nameof(ActiveCount));
    }

    public string Subtitle => text.PanelSubtitle(ReportName);

    /// <summary>
    /// The count line above the list. SetCount sets it when the count answered;
    /// SetCounting shows the counting words while it runs.
    /// </summary>
    public string CountText
    {
        // While a count runs, the counting words show in place of the last answer, which is still
        // kept for SetCount to replace.
        get => isCounting ? text.Counting : countText;
        private set
        {
            countText = value;
            Notify(nameof(CountText));
            Notify(nameof(HasCount));
        }
    }

    public bool HasCount => isCounting || countText.Length > 0;

    /// <summary>True while the count runs.</summary>
    public bool IsCounting => isCounting;

    public int ActiveCount => Groups.SelectMany(group => group.Filters).Count(spec => spec.IsActive);

    /// <summary>Remember what the controls hold now, so Cancel can put it back.</summary>
    public void Begin() => remembered = Snapshot();

    public IReadOnlyList<ReportFilterValue> Snapshot()
        => [.. Groups.SelectMany(group => group.Filters).Select(spec => spec.Read())];

    /// <summary>Shows the count that came back.</summary>
    public void SetCount(string what)
    {
        isCounting = false;
        Notify(nameof(IsCounting));
        CountText = text.CountLine(what);
    }

    public void SetCounting()
    {
        isCounting = true;
        Notify(nameof(IsCounting));
        Notify(nameof(CountText));
        Notify(nameof(HasCount));
    }

    /// <summary>Empty every control: the sheet's Clear.</summary>
    public void Clear()
    {
        foreach (var spec in Groups.SelectMany(group => group.Filters))
        {
            spec.Reset();
        }
    }

    /// <summary>Apply: remember what the controls hold now, then ask to apply and close.</summary>
    public void Apply()
    {
        // The applied values become the new baseline, so a later Cancel goes back to these and not
        // to the earlier ones.
        remembered = Snapshot();
        ApplyRequested?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The panel's Cancel: put the controls back to how they started this time.</summary>
    public void Cancel()
    {
        // Values are matched by Key, which must be unique across all groups or ToDictionary
        // throws. Specs with no remembered value are left as they are.
        var byKey = remembered.ToDictionary(value => value.Key, StringComparer.Ordinal);
        foreach (var spec in Groups.SelectMany(group => group.Filters))
        {
            if (byKey.TryGetValue(spec.Key, out var value)) spec.Restore(value);
        }
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Repaints every binding: labels and words.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    void OnSpecChanged(object? sender, EventArgs e)
    {
        // Any spec change can move the active count, so it is always re-announced.
        Notify(nameof(ActiveCount));
        FiltersChanged?.Invoke(this, EventArgs.Empty);
    }

    void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
