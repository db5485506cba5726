/*
 * Runs one customer's history page. ShowAsync reads the customer's header through the open
 * operation on a worker thread, builds one chip per registered tab that the header's flags grant,
 * and then loads the selected tab. Tab choice, period changes, a paused or immediate search and a
 * page request all lead to a tab load with a context built from the customer, the dates and the
 * trimmed search. LoadActiveAsync skips the fetch when the tab already holds an answer for that
 * context, unless forced. Tabs registered through UseTab after a header is applied get no chip
 * until the next ShowAsync or language change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One customer's full trade page: the tabs it offers, the one open, and what goes in the
/// box.
/// </summary>
public sealed class CustomerHistoryViewModel : LocalisedViewModel, IDisposable
{
    /// <summary>
    /// The pause after the last keystroke before the search applies. Each keystroke cancels the
    /// pending wait and starts it again.
    /// </summary>
    private static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(300);

    private readonly OpenCustomerHistoryOperation open;
    private readonly IActorSource actors;
    /// <summary>
    /// This is the only dependency that is not null-checked. CanSeeStatement tests it, so a null
    /// hides the statement action.
    /// </summary>
    private readonly Func<Guid, DateOnly?, DateOnly?, bool> openStatement;
    /// <summary>
    /// Kept sorted by the integer value of each tab's Kind. Chips and the first-tab fallback follow
    /// that order.
    /// </summary>
    private readonly List<CustomerHistoryTab> registered = [];

    private Guid customerUid;
    private string name = string.Empty;
    private string aside = string.Empty;
    private CustomerHistoryHeader? header;
    private string searchText = string.Empty;
    private CustomerHistoryTab? selected;
    private bool refused;
    /// <summary>
    /// While this is true, changes to SearchText do not start a debounced search. ResetForCustomer
    /// uses it to clear the box quietly.
    /// </summary>
    private bool applyingFilter;
    private CancellationTokenSource? typing;
    /// <summary>
    /// Each ShowAsync takes the next number. A read that finishes after a newer ShowAsync has
    /// started is dropped. For example, showing A takes 1 and showing B takes 2, so A's result
    /// arrives with 1 ≠ 2 and is ignored.
    /// </summary>
    private int openVersion;
    private bool disposed;

    public CustomerHistoryViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        OpenCustomerHistoryOperation open,
        IActorSource actors,
        PageKeys pageKeys,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        Func<Guid, DateOnly?, DateOnly?, bool> openStatement)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(pageKeys);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        Localiser = localiser;
        Formatter = formatter;
        PageKeys = pageKeys;
        this.open = open;
        this.actors = actors;
        this.openStatement = openStatement;
        Duration = PurchaseDateFilter.Create(localiser, formatter, today, firstDayOfWeek);
        // A newly applied period sends every tab back to its first page and loads the open tab.
        Duration.Applied += (_, _) => FilterChanged();
        // Fills the labels at once. No header exists yet, so no chips are built here.
        Resolve();
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public PageKeys PageKeys { get; }
    public DurationPickerViewModel Duration { get; }

    /// <summary>Raised when the user asks to go back.</summary>
    public event EventHandler? BackRequested;

    public Guid CustomerUid => customerUid;
    public string Title => name;
    public string Aside => aside;
    public bool CanSeeStatement => openStatement is not null && header is not null && !refused;

    public bool IsRefused => refused;

    /// <summary>
    /// Tabs stays empty after a refusal, but the header and refused checks keep the tab strip
    /// hidden even if chips remain.
    /// </summary>
    public bool ShowsTabs => header is not null && !refused && Tabs.Count > 0;

    /// <summary>The open area, or null when only the refusal line is worth showing.</summary>
    public CustomerHistoryTab? ActiveTab => selected;

    public CustomerHistoryTab? SoldTab => TabOf(CustomerHistoryTabs.SoldTo);
    public CustomerHistoryTab? ReturnsTab => TabOf(CustomerHistoryTabs.Returns);
    public CustomerHistoryTab? BoughtTab => TabOf(CustomerHistoryTabs.BoughtFrom);
    public CustomerHistoryTab? DevicesTab => TabOf(CustomerHistoryTabs.Devices);

    /// <summary>The open area's prompt; empty while no area is open.</summary>
    public string SearchPlaceholder => selected?.SearchPlaceholder ?? string.Empty;

    public string Footnote => selected?.Footnote ?? string.Empty;

    public bool IsSoldTo => selected?.Kind == CustomerHistoryTabs.SoldTo;
    public bool IsReturns => selected?.Kind == CustomerHistoryTabs.Returns;
    public bool IsBoughtFrom => selected?.Kind == CustomerHistoryTabs.BoughtFrom;
    public bool IsDevices => selected?.Kind == CustomerHistoryTabs.Devices;

    public ObservableCollection<ChipOption> Tabs { get; } = [];

    public ChipOption? SelectedTab
    {
        get => selected is null ? null : Tabs.FirstOrDefault(chip => chip.Key == KeyOf(selected.Kind));
        set
        {
            // A null from the chip control is ignored, so clearing the control never closes the
            // open tab.
            if (value is null)
            {
                return;
            }
            var next = registered.FirstOrDefault(tab => KeyOf(tab.Kind) == value.Key);
            // An unknown key or the tab that is already open changes nothing and triggers no load.
            if (next is null || ReferenceEquals(next, selected))
            {
                return;
            }
            selected = next;
            // The empty name signals that every property changed, since the Is flags, placeholder
            // and footnote all follow the selection.
            Notify(string.Empty);
            // Not forced, so returning to a tab whose stored answer matches the current context
            // fetches nothing.
            _ = LoadActiveAsync(force: false);
        }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as empty, so the equality check treats null and "" as the same text.
            var text = value ?? string.Empty;
            if (text == searchText)
            {
                return;
            }
            searchText = text;
            Notify(nameof(SearchText));
            if (!applyingFilter)
            {
                _ = DebounceAsync();
            }
        }
    }

    public string BackText { get; private set; } = string.Empty;
    public string FullStatementLabel { get; private set; } = string.Empty;
    public string PeriodLabel { get; private set; } = string.Empty;
    public string SearchLabel { get; private set; } = string.Empty;
    public string SearchKey { get; private set; } = string.Empty;
    public string SearchClear { get; private set; } = string.Empty;
    public string TabsName { get; private set; } = string.Empty;
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>
    /// Registers one area of the page. When the open area asks for another page, it loads again.
    /// </summary>
    public void UseTab(CustomerHistoryTab tab)
    {
        ArgumentNullException.ThrowIfNull(tab);
        registered.Add(tab);
        // Sorting after each add keeps the order independent of the order in which tabs are
        // registered.
        registered.Sort((left, right) => ((int)left.Kind).CompareTo((int)right.Kind));
        tab.PageRequested += (_, _) =>
        {
            // A page request from a tab that is not open is ignored. For the open tab the load
            // always runs, bypassing the held-answer check.
            if (ReferenceEquals(tab, selected))
            {
                _ = tab.LoadAsync(ContextNow());
            }
        };
    }

    /// <summary>
    /// With "any date" both bounds are null and the context carries no date list.
    /// </summary>
    private DateOnly? FromDate => Duration.IsAnyDate ? null : Duration.Selection.Range.From;

    private DateOnly? ToDate => Duration.IsAnyDate ? null : Duration.Selection.Range.To;

    /// <summary>
    /// Opens one customer's page. Asking again for the same customer keeps the open area, the
    /// period and the search, and loads the open area afresh.
    /// </summary>
    public async Task ShowAsync(Guid uid, string knownName = "", string knownAside = "")
    {
        if (disposed)
        {
            return;
        }

        var mine = ++openVersion;
        // Reset happens only when the customer changes, so re-showing the same one keeps the tab,
        // period and search.
        var switching = customerUid != uid;
        customerUid = uid;
        if (switching)
        {
            ResetForCustomer();
        }
        // A caller-supplied name shows at once and is replaced by the header's name once the read
        // succeeds.
        if (knownName.Length > 0)
        {
            name = knownName;
            aside = knownAside;
        }
        Notify(string.Empty);

        // An empty uid is refused without calling the operation.
        if (uid == Guid.Empty)
        {
            refused = true;
            Notify(string.Empty);
            return;
        }
        var actor = actors.BeginActionAs();
        try
        {
            // The read runs on a worker thread. ConfigureAwait(true) resumes on the captured
            // context, so the property changes below happen there.
            var read = await Task.Run(() => open.InvokeAsync(actor, uid)).ConfigureAwait(true);
            if (mine != openVersion || disposed)
            {
                return;
            }
            // Refusal covers a guard verdict other than Executed, a null result, or a header that
            // grants no tabs.
            if (read.Verdict != GuardVerdict.Executed || read.Result is not { Tabs: not CustomerHistoryTabs.None })
            {
                refused = true;
                header = null;
                Tabs.Clear();
                selected = null;
                Notify(string.Empty);
                return;
            }
            refused = false;
            header = read.Result;
            name = read.Result.Name;
            aside = read.Result.Aside;
            ApplyTabs(read.Result);
            Notify(string.Empty);
        }
        catch (OperationCanceledException)
        {
            // A cancelled read leaves the page as it was and loads nothing.
            return;
        }
        // Forced, so the open tab reloads even when its held answer matches.
        await LoadActiveAsync(force: true).ConfigureAwait(true);
    }

    public Task RefreshAsync() => LoadActiveAsync(force: true);

    /// <summary>Applies the text that is in the box now rather than after the pause.</summary>
    public void SearchNow()
    {
        // Cancelling the pending wait stops the debounce from applying the same text a second
        // time.
        typing?.Cancel();
        FilterChanged();
    }

    public void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returns false without calling openStatement while the link is unavailable; otherwise it
    /// passes on the callback's answer.
    /// </summary>
    public bool SeeStatement()
        => CanSeeStatement && openStatement(customerUid, FromDate, ToDate);

    /// <summary>
    /// The language changed: every label is looked up again and each area builds its text again.
    /// </summary>
    protected override void Resolve()
    {
        BackText = Localiser.Text(CustomerPageStringKeys.AccountBack);
        FullStatementLabel = Localiser.Text(CustomerPageStringKeys.FullStatement);
        PeriodLabel = Localiser.Text(CustomersStringKeys.StatementPeriodLabel);
        SearchLabel = Localiser.Text(CustomerHistoryStringKeys.SearchLabel);
        SearchKey = PageKeys.Label(SalesCommand.PageFind);
        SearchClear = Localiser.Text(CustomerHistoryStringKeys.SearchClear);
        TabsName = Localiser.Text(CustomerHistoryStringKeys.TabsName);
        Refusal = Localiser.Text(CustomerHistoryStringKeys.Refused);
        foreach (var tab in registered)
        {
            tab.Refresh();
        }
        if (header is not null)
        {
            // Rebuilding the chips picks up tab titles in the new language and keeps the current
            // selection.
            ApplyTabs(header);
        }
    }

    private CustomerHistoryTab? TabOf(CustomerHistoryTabs kind)
        => registered.FirstOrDefault(tab => tab.Kind == kind);

    /// <summary>
    /// Chip keys are the invariant-culture text of the kind's integer value, for example "2" for a
    /// kind whose value is 2.
    /// </summary>
    private static string KeyOf(CustomerHistoryTabs kind) => ((int)kind).ToString(CultureInfo.InvariantCulture);

    private CustomerHistoryContext ContextNow()
        => new(customerUid, name, header?.LinkedSupplierUid, FromDate, ToDate,
            searchText.Trim(), Duration.IsAnyDate ? null : Duration.Dates);

    private void ApplyTabs(CustomerHistoryHeader read)
    {
        var previous = selected;
        // Tabs is read as flags. A header granting two kinds out of four registered tabs yields
        // two chips, in sorted order.
        var offered = registered.Where(tab => read.Tabs.HasFlag(tab.Kind)).ToList();
        Tabs.Clear();
        foreach (var tab in offered)
        {
            Tabs.Add(new ChipOption(KeyOf(tab.Kind), tab.Title, string.Empty, StatTone.Neutral));
        }
        // The previous tab stays open if it is still offered; otherwise the first offered tab
        // opens, or none when nothing is offered.
        selected = previous is not null && offered.Contains(previous) ? previous : offered.FirstOrDefault();
    }

    private void ResetForCustomer()
    {
        header = null;
        refused = false;
        selected = null;
        Tabs.Clear();
        name = string.Empty;
        aside = string.Empty;
        foreach (var tab in registered)
        {
            tab.Reset();
        }
        // The finally block clears the flag even if a reset throws, so later typing still
        // debounces.
        applyingFilter = true;
        try
        {
            // The reset period presumably raises Applied through FilterChanged. With header null,
            // LoadActiveAsync then returns without loading.
            Duration.Reset();
            SearchText = string.Empty;
        }
        finally
        {
            applyingFilter = false;
        }
    }

    private Task LoadActiveAsync(bool force)
    {
        var tab = selected;
        if (tab is null || header is null || disposed)
        {
            return Task.CompletedTask;
        }
        var context = ContextNow();
        // Forced loads always fetch. Otherwise a fetch happens only when the tab's held answer no
        // longer matches the context.
        return force || !tab.HoldsAnswerFor(context) ? tab.LoadAsync(context) : Task.CompletedTask;
    }

    private void FilterChanged()
    {
        foreach (var tab in registered)
        {
            // Every tab returns to its first page, not just the open one, because all of them
            // share the filter.
            tab.ResetPage();
        }
        _ = LoadActiveAsync(force: false);
    }

    private async Task DebounceAsync()
    {
        typing?.Cancel();
        // The previous source is disposed after cancelling it, and a fresh one is created for this
        // wait.
        typing?.Dispose();
        typing = new CancellationTokenSource();
        var token = typing.Token;
        try
        {
            await Task.Delay(SearchPause, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A cancel that lands just as the delay completes is caught here as well.
        if (!token.IsCancellationRequested && !disposed)
        {
            FilterChanged();
        }
    }

    /// <summary>
    /// Putting the page away stops the pending search and whatever the areas are still fetching.
    /// </summary>
    public void OnHidden()
    {
        // The page stays usable: nothing is disposed, and OnShown reloads later.
        typing?.Cancel();
        foreach (var tab in registered)
        {
            tab.Cancel();
        }
    }

    /// <summary>Showing again loads the open area afresh.</summary>
    public void OnShown()
    {
        // Forced, so data fetched before hiding or cancelled by OnHidden is replaced.
        if (customerUid != Guid.Empty && header is not null)
        {
            _ = LoadActiveAsync(force: true);
        }
    }

    public void Dispose()
    {
        // Set first, so reads and debounce waits that resume afterwards see it and stop.
        disposed = true;
        typing?.Cancel();
        typing?.Dispose();
        foreach (var tab in registered)
        {
            tab.Dispose();
        }
    }
}
