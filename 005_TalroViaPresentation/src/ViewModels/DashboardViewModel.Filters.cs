/*
 * Builds the Dashboard's filters, refresh pipeline, rendering and arrange editor around a few
 * shared fields. The filter properties are turned into one ReportFilter per refresh, and that
 * filter is kept in applied. RefreshCoreAsync cancels any earlier run, marks widgets pending, then
 * streams per-widget updates from the dashboard query through a channel fed off the UI thread,
 * storing each in arrived and re-rendering as it lands. Beside the stream, LoadReferenceAsync
 * reads the location, register and user lists plus data freshness, and rebuilds the pickers when
 * they change. Render turns arrived, pending and the saved layout into observable cards and
 * sections. The arrange editor edits private copies of the order and hidden set and saves them
 * through the layout service.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class DashboardViewModel
{
    /// <summary>
    /// Set by AddPeriodCards when the day's summary reports nothing; Render blanks it before every
    /// pass.
    /// </summary>
    public string? NoMatchNotice { get; private set; }

    /// <summary>
    /// True only when the day's sales arrived without a staff refusal and the summary says nothing
    /// happened.
    /// </summary>
    public bool HasNoMatch { get; private set; }

    public string? StaffRefusedNotice { get; private set; }

    /// <summary>Whether the staff refusal stands instead of the cards.</summary>
    public bool HasStaffRefusal { get; private set; }

    /// <summary>
    /// Localised once in Resolve like the other captions; re-resolved when the language changes.
    /// </summary>
    public string? LoadingNotice { get; private set; }

    /// <summary>What one card says when it could not be computed — with the retry affordance beside it.</summary>
    public string? WidgetFailedNotice { get; private set; }

    public string? RetryLabel { get; private set; }

    public string? OpenReportLabel { get; private set; }

    public DurationPickerViewModel Period { get; }

    public string? PeriodLabel { get; private set; }

    public ProductPickScope ProductScope { get; } = ProductPickScope.FilterFind;

    /// <summary>
    /// Always created in the constructor, so the SelectedProduct setter may dereference it without
    /// a check.
    /// </summary>
    public ProductPickerWords? ProductWords { get; }

    /// <summary>
    /// Picking a product rebuilds ProductMatches to at most two entries and, outside repopulation,
    /// starts a refresh with the new filter.
    /// </summary>
    public ProductPick? SelectedProduct
    {
        get => selectedProduct;
        set
        {
            // Setting the same pick again does nothing, so a repeated binding write neither
            // rebuilds the list nor restarts the refresh.
            if (Equals(selectedProduct, value))
            {
                return;
            }

            selectedProduct = value;
            // The list holds the "all products" entry first and, when something is picked, that
            // pick second.
            ProductMatches.Clear();
            ProductMatches.Add(new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllProducts)));
            if (value is not null)
            {
                ProductMatches.Add(new DashboardChoiceViewModel(value.Uid, ProductWords!.Title(value)));
            }

            // The last entry is the pick, or the "all" entry when the pick was cleared to null.
            Product = ProductMatches[^1];
            Notify(nameof(ProductMatches));
            Notify(nameof(Product));
            // Skipped while IsRepopulating is set or while the current preset has no name, so
            // rebuilding the pickers does not fire a refresh.
            if (!IsRepopulating && !string.IsNullOrEmpty(Preset.Name))
            {
                // Not awaited; a later refresh cancels this one through inFlight.
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Drives visibility of the From and To pickers; the Preset setter notifies it.
    /// </summary>
    public bool IsCustomRange => Preset.Preset == ReportPreset.Custom;

    public string? FromLabel { get; private set; }

    public string? ToLabel { get; private set; }

    /// <summary>
    /// Only the date part is used: CustomRange drops the time and swaps the ends when they are
    /// reversed.
    /// </summary>
    public DateTime? CustomFrom { get; set; }

    public DateTime? CustomTo { get; set; }

    public ObservableCollection<DashboardChoiceViewModel> Locations { get; } = [];

    /// <summary>
    /// Starts as the shared "all" choice; FillDimensionChoices replaces it with a list entry chosen
    /// by uid.
    /// </summary>
    public DashboardChoiceViewModel Location { get; set; } = DashboardChoiceViewModel.All;

    public string? LocationLabel { get; private set; }

    /// <summary>
    /// The list always starts with an "all" entry, so more than two means at least two real
    /// locations. With one location the count is 2, the picker hides and BuildFilter sends no
    /// location.
    /// </summary>
    public bool HasLocationFilter => Locations.Count > 2;

    public ObservableCollection<DashboardChoiceViewModel> Registers { get; } = [];

    public DashboardChoiceViewModel Register { get; set; } = DashboardChoiceViewModel.All;

    public string? RegisterLabel { get; private set; }

    /// <summary>
    /// Same rule as locations: "all" plus at least two registers before the register filter
    /// applies.
    /// </summary>
    public bool HasRegisterFilter => Registers.Count > 2;

    public ObservableCollection<DashboardChoiceViewModel> Cashiers { get; } = [];

    public DashboardChoiceViewModel Cashier { get; set; } = DashboardChoiceViewModel.All;

    public string? CashierLabel { get; private set; }

    /// <summary>The cashier pills exist only for someone who may see other cashiers' rings.</summary>
    public bool HasCashierFilter => permissions.Has(Permissions.ReportViewStaffPerformance) && Cashiers.Count > 1;

    public ObservableCollection<DashboardChoiceViewModel> ProductMatches { get; } = [];

    public DashboardChoiceViewModel Product { get; set; } = DashboardChoiceViewModel.All;

    public string? ProductLabel { get; private set; }

    /// <summary>
    /// Null when no product picking was supplied; HasProductFilter then stays false.
    /// </summary>
    public IProductPicking? ProductSource => productPicking;

    /// <summary>
    /// Needs both a picking source and catalog-view permission; otherwise BuildFilter sends no
    /// product.
    /// </summary>
    public bool HasProductFilter => productPicking is not null && permissions.Has(Permissions.CatalogView);

    /// <summary>
    /// Handler for the duration picker's apply: it maps the picked preset onto the page's own list
    /// and refreshes.
    /// </summary>
    private void OnPeriodApplied(object? sender, DurationSelection selection)
    {
        // A preset the list does not offer becomes Custom, so its range is kept as explicit dates
        // instead of being lost. For example, a preset missing from Presets falls back to "Choose
        // dates" with the picker's From and To.
        var preset = selection.Preset is ReportPreset.Custom || Presets.All(choice => choice.Preset != selection.Preset)
            ? ReportPreset.Custom
            : selection.Preset;
        Preset = Presets.First(choice => choice.Preset == preset);
        if (preset == ReportPreset.Custom)
        {
            // Dates are stored as midnight DateTime values for the date pickers; CustomRange
            // converts them back to DateOnly.
            CustomFrom = selection.Range.From.ToDateTime(TimeOnly.MinValue);
            CustomTo = selection.Range.To.ToDateTime(TimeOnly.MinValue);
        }

        Notify(nameof(Preset));
        Notify(nameof(IsCustomRange));
        // Not awaited; the call clears figures and cancels any refresh already running.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Filled only while the editor is open, one row per widget in the working order.
    /// </summary>
    public ObservableCollection<DashboardArrangeRowViewModel> ArrangeRows { get; } = [];

    /// <summary>
    /// Starts on the Empty row, whose widget is None, so Move and SetVisible ignore input until a
    /// row is selected.
    /// </summary>
    public DashboardArrangeRowViewModel ArrangeSelection { get; set; } = DashboardArrangeRowViewModel.Empty;

    /// <summary>Recomputes every figure, clearing those on screen first.</summary>
    public Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshCoreAsync(false, cancellationToken);

    /// <summary>
    /// Keeps current figures on screen until replacements arrive, unlike RefreshAsync.
    /// </summary>
    public Task<bool> ReloadAsync(CancellationToken cancellationToken = default)
        => RefreshCoreAsync(true, cancellationToken);

    /// <summary>
    /// On a later showing, the reference lists are marked stale so the next load re-reads them, and
    /// figures reload without blanking.
    /// </summary>
    public void OnShown(bool firstTime)
    {
        if (firstTime)
        {
            return;
        }

        referenceStale = true;
        _ = ReloadAsync();
    }

    /// <summary>
    /// Stops the running refresh; its stream loop then returns false without touching the shown
    /// figures.
    /// </summary>
    public void OnHidden() => inFlight?.Cancel();

    /// <summary>
    /// Recomputes every dashboard widget. With <paramref name="keepShown"/> the figures currently
    /// on screen stay until each fresh figure arrives; without it every figure is cleared first.
    /// Returns whether any widget loaded.
    /// </summary>
    private async Task<bool> RefreshCoreAsync(bool keepShown, CancellationToken cancellationToken)
    {
        // The new source is stored before the old one is cancelled. The superseded run's finally
        // then sees that inFlight is no longer its own and leaves the new source alone.
        var previous = inFlight;
        var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        inFlight = current;
        var token = current.Token;
        previous?.Cancel();
        if (!keepShown)
        {
            // A plain refresh forgets every figure, so each widget shows as loading; a reload
            // keeps them.
            arrived.Clear();
        }

        pending.Clear();
        // The layout is re-read on every refresh, so an order saved since the last pass is picked
        // up.
        layout = layouts.Read(scope());
        var who = actor();
        // With no signed-in actor, everything is cleared, including the applied filter, and an
        // empty page is rendered. The result is false.
        if (who is null)
        {
            arrived.Clear();
            applied = default;
            Render();
            AnnounceFigures();
            return false;
        }

        // The filter is built once and kept in applied, so card intents and the no-match wording
        // match the figures being streamed.
        var day = today();
        var filter = BuildFilter(day);
        applied = filter;

        // Every widget still owed a result shows as loading until its own result arrives.
        foreach (var widget in Widgets)
        {
            // For a reload where Cash has already arrived, Cash keeps its figure and is not
            // pending; every widget not yet in arrived is pending.
            if (!keepShown || !arrived.ContainsKey(widget))
            {
                pending.Add(widget);
            }
        }

        // Renders the loading state before any await, so skeletons appear at once.
        Render();
        AnnounceFigures();
        // The reference lists are read only on the first load or once they went stale; the read
        // runs beside the widget stream.
        var reference = LoadReferenceAsync(!referenceLoaded || referenceStale);

        try
        {
            // Resuming on the captured context keeps arrived, pending and the collections touched
            // on the UI side.
            await foreach (var update in StreamOffUiThreadAsync(who, filter, day, token).ConfigureAwait(true))
            {
                // A superseded run stops here, leaving the state to the newer run.
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                // A later update for the same widget overwrites the earlier one, and the widget is
                // no longer pending.
                arrived[update.Widget] = update;
                pending.Remove(update.Widget);
                Render();
                AnnounceFigures();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the linked token, whether raised by the reader or passed through
            // the channel, ends this run with false.
            return false;
        }
        finally
        {
            // Clears inFlight only if no newer refresh has already replaced it.
            if (ReferenceEquals(inFlight, current))
            {
                inFlight = null;
            }
        }

        // The reference read started earlier is awaited only after the stream has drained.
        await reference.ConfigureAwait(true);

        // True when this run was not cancelled and at least one widget, fresh or kept from before,
        // has a Read outcome.
        return !token.IsCancellationRequested && arrived.Values.Any(update => update.Outcome == DashboardWidgetOutcome.Read);
    }

    /// <summary>Every widget's work, off the UI thread, yielded as it finishes.</summary>
    private async IAsyncEnumerable<DashboardWidgetUpdate> StreamOffUiThreadAsync(
        UserActor who,
        ReportFilter filter,
        DateOnly day,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        // Unbounded with one writer and one reader, so TryWrite only fails after completion and
        // the producer never waits on the UI.
        var channel = System.Threading.Channels.Channel.CreateUnbounded<DashboardWidgetUpdate>(
            new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // Captured in a local so the background lambda uses the query without going back through
        // this instance.
        var query = dashboard;
        // Started with CancellationToken.None so the producer always runs and always completes the
        // channel. The query's own token stops the work.
        _ = Task.Run(
            async () =>
            {
                try
                {
                    // ConfigureAwait(false) keeps the query's continuations on the thread pool.
                    await foreach (var one in query.StreamAsync(who, filter, day, token).ConfigureAwait(false))
                    {
                        channel.Writer.TryWrite(one);
                    }

                    // Completing the channel ends the reader's loop normally.
                    channel.Writer.TryComplete();
                }
                catch (Exception exception)
                {
                    // The exception completes the channel, and ReadAllAsync rethrows it to the
                    // reader. A cancellation from the query therefore reaches RefreshCoreAsync's
                    // catch.
                    channel.Writer.TryComplete(exception);
                }
            },
            CancellationToken.None);

        // Reading honours the token, so cancelling stops the consumer even while the producer is
        // still writing.
        await foreach (var update in channel.Reader.ReadAllAsync(token).ConfigureAwait(true))
        {
            yield return update;
        }
    }

    /// <summary>Whether a refresh's reference reads found nothing new.</summary>
    private bool SameReference(
        IReadOnlyList<Location> placeNow,
        IReadOnlyList<Register> tillNow,
        IReadOnlyList<User> peopleNow)
        => placeNow.Select(place => (place.Uid, place.Name)).SequenceEqual(shopLocations.Select(place => (place.Uid, place.Name)))
           && tillNow.Select(till => (till.Uid, till.Name)).SequenceEqual(shopRegisters.Select(till => (till.Uid, till.Name)))
           && peopleNow.Select(person => (person.Uid, person.BranchUid, NameOf(person))).SequenceEqual(shopUsers.Select(person => (person.Uid, person.BranchUid, NameOf(person))));

    /// <summary>
    /// With withLists false, only freshness is measured; the location, register and user lists are
    /// left as they were.
    /// </summary>
    private async Task LoadReferenceAsync(bool withLists)
    {
        // Fields are copied to locals so the thread-pool read works on values captured at the
        // start of the call.
        var placeStore = locations;
        var tillStore = registers;
        var userStore = users;
        var source = freshness;
        var branch = branchUid;
        (IReadOnlyList<Location> Places, IReadOnlyList<Register> Tills, IReadOnlyList<User> People, DataFreshness Measured) pack;
        try
        {
            // All three lists and the freshness reading are fetched in a single thread-pool call
            // and returned together as a tuple.
            pack = await Task.Run(() => (
                    Places: withLists ? placeStore.ListOf(branch) : [],
                    Tills: withLists ? tillStore.ListOf(branch) : [],
                    People: withLists ? userStore.List() : [],
                    Measured: source.Read()))
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return;
        }

        // Because && binds tighter than ||, this reads: lists were read, and either none were
        // loaded yet or they were stale and differ. So a first load always counts as changed, and
        // a stale re-read counts only when SameReference finds a difference.
        var changed = withLists && (!referenceLoaded || referenceStale && !SameReference(pack.Places, pack.Tills, pack.People));
        if (withLists)
        {
            // Any successful list read clears staleness, whether or not anything changed.
            referenceStale = false;
        }

        if (changed)
        {
            referenceLoaded = true;
            shopLocations = pack.Places;
            shopRegisters = pack.Tills;
            shopUsers = pack.People;
            // Rebuilds the pickers, keeping each current choice when its uid still exists.
            FillDimensionChoices();
        }
        else if (withLists)
        {
            referenceLoaded = true;
        }

        // Freshness is refreshed on every call, even when the lists are not.
        measuredFreshness = pack.Measured;
        Render();
        if (changed)
        {
            // New lists can change many bound properties, so everything is announced; otherwise
            // only the figure properties are.
            Announce();
        }
        else
        {
            AnnounceFigures();
        }
    }

    /// <summary>
    /// Opens only when the intent allows it and a navigator was supplied; the navigator's answer is
    /// returned.
    /// </summary>
    public bool Open(ReportIntent intent) => intent.CanOpen && navigate is not null && navigate(intent);

    /// <summary>
    /// Called from the constructor and whenever the language changes. It re-reads every caption,
    /// then rebuilds presets and pickers, keeping the current selections, and re-renders.
    /// </summary>
    protected override void Resolve()
    {
        Title = Localiser.Text(DashboardStringKeys.Title);
        Intro = Localiser.Text(DashboardStringKeys.Intro);
        TrendHeading = Localiser.Text(DashboardStringKeys.TrendHeading);
        TrendDayHeading = Localiser.Text(DashboardStringKeys.TrendDay);
        TrendTakingsHeading = Localiser.Text(DashboardStringKeys.TrendTakings);
        ShelvesHeading = Localiser.Text(DashboardStringKeys.ShelvesHeading);
        ShelvesCaveat = Localiser.Text(DashboardStringKeys.ShelvesCaveat);
        NothingPermittedNotice = Localiser.Text(DashboardStringKeys.NothingPermitted);
        PeriodLabel = Localiser.Text(DashboardStringKeys.FilterPeriod);
        FromLabel = Localiser.Text(DashboardStringKeys.FilterFrom);
        ToLabel = Localiser.Text(DashboardStringKeys.FilterTo);
        LocationLabel = Localiser.Text(DashboardStringKeys.FilterLocation);
        RegisterLabel = Localiser.Text(DashboardStringKeys.FilterRegister);
        CashierLabel = Localiser.Text(DashboardStringKeys.FilterCashier);
        ProductLabel = Localiser.Text(DashboardStringKeys.FilterProduct);
        StaffRefusedNotice = Localiser.Text(DashboardStringKeys.StaffPerformanceRefused);
        LoadingNotice = Localiser.Text(DashboardStringKeys.Loading);
        WidgetFailedNotice = Localiser.Text(DashboardStringKeys.WidgetFailed);
        RetryLabel = Localiser.Text(DashboardStringKeys.Retry);
        OpenReportLabel = Localiser.Text(DashboardStringKeys.OpenReport);
        ArrangeLabel = Localiser.Text(DashboardStringKeys.Arrange);
        ArrangeHeading = Localiser.Text(DashboardStringKeys.ArrangeHeading);
        ArrangeIntro = Localiser.Text(DashboardStringKeys.ArrangeIntro);
        ArrangeRemoveLabel = Localiser.Text(DashboardStringKeys.ArrangeRemove);
        ArrangeRestoreLabel = Localiser.Text(DashboardStringKeys.ArrangeRestore);
        ArrangeMoveUpLabel = Localiser.Text(DashboardStringKeys.ArrangeMoveUp);
        ArrangeMoveDownLabel = Localiser.Text(DashboardStringKeys.ArrangeMoveDown);
        ArrangeSaveLabel = Localiser.Text(DashboardStringKeys.ArrangeSave);
        ArrangeCancelLabel = Localiser.Text(DashboardStringKeys.ArrangeCancel);
        FillPresets();
        FillDimensionChoices();
        Render();
    }

    /// <summary>
    /// Notifies with an empty name, the INotifyPropertyChanged convention for every property.
    /// </summary>
    private void Announce() => Notify(string.Empty);

    /// <summary>
    /// Only the derived flags and texts need explicit notices; the card, section and trend
    /// collections raise their own changes through Reconcile.
    /// </summary>
    private void AnnounceFigures()
    {
        Notify(nameof(HasStaffRefusal));
        Notify(nameof(HasNoMatch));
        Notify(nameof(NoMatchNotice));
        Notify(nameof(HasNothing));
        Notify(nameof(AppliedFilters));
        Notify(nameof(Provenance));
        Notify(nameof(ShelvesLow));
        Notify(nameof(ShelvesOut));
        Notify(nameof(HasShelves));
        Notify(nameof(HasTrend));
        Notify(nameof(IsLoading));
    }

    /// <summary>
    /// A preset without a name is treated as Today. Each dimension is sent only when its picker is
    /// shown; otherwise it is null.
    /// </summary>
    private ReportFilter BuildFilter(DateOnly day)
    {
        var preset = string.IsNullOrEmpty(Preset.Name) ? ReportPreset.Today : Preset.Preset;
        // Named presets are resolved against the given day and the configured first day of the
        // week.
        var range = preset == ReportPreset.Custom ? CustomRange(day) : ReportRange.Of(preset, day, firstDayOfWeek());
        return new ReportFilter(
            range,
            preset,
            null,
            HasLocationFilter ? Location.Uid : null,
            HasRegisterFilter ? Register.Uid : null,
            HasCashierFilter ? Cashier.Uid : null,
            null,
            HasProductFilter ? Product.Uid : null,
            null);
    }

    /// <summary>
    /// If either custom date is missing, the range is the given day alone. Reversed dates are
    /// swapped: From the 10th and To the 3rd gives the 3rd to the 10th.
    /// </summary>
    private ReportRange CustomRange(DateOnly day)
    {
        if (CustomFrom is not { } from || CustomTo is not { } to)
        {
            return new ReportRange(day, day);
        }

        var first = DateOnly.FromDateTime(from);
        var last = DateOnly.FromDateTime(to);
        return first <= last ? new ReportRange(first, last) : new ReportRange(last, first);
    }

    /// <summary>
    /// Rebuilds the six presets in the current language and re-selects the one chosen before, by
    /// preset value.
    /// </summary>
    private void FillPresets()
    {
        var chosen = string.IsNullOrEmpty(Preset.Name) ? ReportPreset.Today : Preset.Preset;
        // Set during the rebuild so dimension pickers do not refresh while the list is cleared and
        // refilled.
        IsRepopulating = true;
        Presets.Clear();
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.Today, Localiser.Text(DashboardStringKeys.PresetToday)));
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.Yesterday, Localiser.Text(DashboardStringKeys.PresetYesterday)));
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.ThisWeek, Localiser.Text(DashboardStringKeys.PresetThisWeek)));
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.ThisMonth, Localiser.Text(DashboardStringKeys.PresetThisMonth)));
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.PreviousMonth, Localiser.Text(DashboardStringKeys.PresetPreviousMonth)));
        Presets.Add(new DashboardPresetChoiceViewModel(ReportPreset.Custom, Localiser.Text(DashboardStringKeys.PresetCustom)));
        // Falls back to the first entry, Today, when the earlier choice is not found.
        Preset = Presets.FirstOrDefault(choice => choice.Preset == chosen, Presets[0])!;
        IsRepopulating = false;
        Notify(nameof(Presets));
        Notify(nameof(Preset));
    }

    /// <summary>
    /// Rebuilds location, register and cashier choices from the loaded reference lists, each headed
    /// by an "all" entry. The earlier choices are captured first, by uid, so they can be restored.
    /// </summary>
    private void FillDimensionChoices()
    {
        IsRepopulating = true;
        var chosenLocation = Location.Uid;
        var chosenRegister = Register.Uid;
        var chosenCashier = Cashier.Uid;
        Locations.Clear();
        Locations.Add(new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllLocations)));
        foreach (var place in shopLocations)
        {
            Locations.Add(new DashboardChoiceViewModel(place.Uid, place.Name));
        }

        Registers.Clear();
        Registers.Add(new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllRegisters)));
        foreach (var till in shopRegisters)
        {
            Registers.Add(new DashboardChoiceViewModel(till.Uid, till.Name));
        }

        Cashiers.Clear();
        Cashiers.Add(new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllCashiers)));
        // Only users of this page's branch are offered as cashiers.
        foreach (var person in shopUsers.Where(person => person.BranchUid == branchUid))
        {
            Cashiers.Add(new DashboardChoiceViewModel(person.Uid, NameOf(person)));
        }

        // Only the "all" entry is re-localised, so a product already picked stays as the second
        // entry.
        if (ProductMatches.Count == 0)
        {
            ProductMatches.Add(new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllProducts)));
        }
        else
        {
            ProductMatches[0] = new DashboardChoiceViewModel(null, Localiser.Text(DashboardStringKeys.AllProducts));
        }

        // A choice whose uid vanished from the new list falls back to the "all" entry at index 0.
        Location = Locations.FirstOrDefault(choice => choice.Uid == chosenLocation, Locations[0])!;
        Register = Registers.FirstOrDefault(choice => choice.Uid == chosenRegister, Registers[0])!;
        Cashier = Cashiers.FirstOrDefault(choice => choice.Uid == chosenCashier, Cashiers[0])!;
        Product = ProductMatches.FirstOrDefault(choice => choice.Uid == Product.Uid, ProductMatches[0])!;
        IsRepopulating = false;
        Notify(nameof(Locations));
        Notify(nameof(Registers));
        Notify(nameof(Cashiers));
        Notify(nameof(Location));
        Notify(nameof(Register));
        Notify(nameof(Cashier));
        Notify(nameof(Product));
    }

    /// <summary>
    /// Prefers a non-empty display name, then a non-empty full name, then the username's display
    /// form.
    /// </summary>
    private static string NameOf(User person)
        => person.DisplayName is { Length: > 0 } shown ? shown : person.FullName is { Length: > 0 } full ? full : person.Username.Display;

    /// <summary>
    /// Rebuilds the headline cards from scratch in the saved layout order on every call. It then
    /// reconciles them into Headline, so unchanged cards stay in place.
    /// </summary>
    private void Render()
    {
        cards.Clear();
        var notePosition = Localiser.Text(DashboardStringKeys.NotePosition);
        var notePeriodOnly = Localiser.Text(DashboardStringKeys.NotePeriodOnly);

        // What arrived about the chosen day — it feeds the staff refusal and the period cards.
        var day = arrived.TryGetValue(DashboardWidget.TodaysSales, out var dayUpdate) ? dayUpdate.Sales : null;
        // A staff-performance refusal is read from the day's sales verdict; it suppresses the
        // period cards.
        HasStaffRefusal = day is { Verdict: SalesSummaryVerdict.StaffPerformanceRefused };
        // Reset before the loop; AddPeriodCards sets them again only when there is nothing to
        // show.
        HasNoMatch = false;
        NoMatchNotice = string.Empty;

        // The cards follow the saved order. Sales is the two cards it produces, in its own place.
        foreach (var widget in layout.Visible)
        {
            // Shelves and SalesTrend have no case here; RenderSections turns them into sections.
            switch (widget)
            {
                case DashboardWidget.Cash:
                    Add(widget, DashboardStringKeys.Cash, notePosition);
                    break;
                case DashboardWidget.StockValue:
                    Add(widget, DashboardStringKeys.StockValue, notePosition);
                    break;
                case DashboardWidget.Receivables:
                    Add(widget, DashboardStringKeys.Receivables, notePosition);
                    break;
                case DashboardWidget.TodaysProfit:
                    Add(widget, DashboardStringKeys.Profit, notePeriodOnly);
                    break;
                case DashboardWidget.TodaysSales:
                    AddPeriodCards(day);
                    break;
            }
        }

        Reconcile(Headline, cards);
        RenderSections();
        // True only when nothing is pending, something arrived and every arrival was withheld.
        // Seven widgets all withheld gives true; one Read, or nothing arrived at all, gives false.
        HasNothing = pending.Count == 0 && arrived.Count > 0 && arrived.Values.All(update => update.Outcome == DashboardWidgetOutcome.Withheld);
        RenderProvenance(day);
    }

    /// <summary>
    /// Says where the day's figures came from and how sure they are: a branch still seeding, then tills not yet
    /// heard from, then this terminal alone; a derived clock is named after it. Nothing before the day's summary.
    /// </summary>
    private void RenderProvenance(SalesSummary? day)
    {
        // Cleared first, so it stays null until the day's summary and a freshness reading both
        // exist.
        Provenance = null;
        if (day is not null && measuredFreshness is { } freshness)
        {
            // Only the first matching state is named. Seeding outranks possibly incomplete data,
            // which outranks a single known terminal; with two or more terminals and neither flag,
            // no state is named.
            ResourceKey? state = freshness.Seeding.IsSeeding ? DashboardStringKeys.FreshnessSeeding
                : freshness.MayBeIncomplete ? DashboardStringKeys.FreshnessIncomplete
                : freshness.TerminalsKnown <= 1 ? DashboardStringKeys.FreshnessThisTerminal
                : null;
            var parts = new List<string>(2);
            if (state is { } known) parts.Add(Localiser.Text(known));
            if (freshness.AsOfIsDerivedClock) parts.Add(Localiser.Text(DashboardStringKeys.ProvenanceDerivedClock));
            // With seeding and a derived clock, this yields the Provenance caption, ": ", then
            // both notes joined by " · ". With neither, Provenance stays null.
            if (parts.Count > 0) Provenance = Localiser.Text(DashboardStringKeys.Provenance) + ": " + string.Join(" · ", parts);
        }
        Notify(nameof(Provenance));
    }

    /// <summary>The period cards: loading placeholders, a failed card, the no-match notice, or the two real figures.</summary>
    private void AddPeriodCards(SalesSummary? day)
    {
        // While the sales widget is pending, both cards show as placeholders so the grid keeps its
        // shape.
        if (pending.Contains(DashboardWidget.TodaysSales))
        {
            cards.Add(Skeleton(DashboardStringKeys.Takings, string.Empty));
            cards.Add(Skeleton(DashboardStringKeys.Sales, string.Empty));
            return;
        }

        // A failure shows one broken card in place of the two.
        if (Failed(DashboardWidget.TodaysSales))
        {
            cards.Add(Broken(DashboardStringKeys.Takings, string.Empty));
            return;
        }

        // With no summary yet, or a staff refusal, no period card is added.
        if (day is { } figures && !HasStaffRefusal)
        {
            if (figures.NothingHappened)
            {
                HasNoMatch = true;
                // Any location, register, cashier or product in the applied filter makes it
                // "nothing matched"; otherwise it is "nothing happened".
                NoMatchNotice = Localiser.Text((applied.LocationUid is not null || applied.RegisterUid is not null || applied.CashierUid is not null || applied.ProductUid is not null)
                    ? DashboardStringKeys.NothingMatched
                    : DashboardStringKeys.NothingHappened);
            }
            else
            {
                // Both cards open the same report with the same applied filter.
                var intent = IntentFor(DashboardWidget.TodaysSales);
                cards.Add(new DashboardCardViewModel(
                    Localiser.Text(DashboardStringKeys.Takings),
                    Formatter.Amount(figures.Net),
                    string.Empty,
                    IsPending: false,
                    HasFailed: false,
                    intent));
                cards.Add(new DashboardCardViewModel(
                    Localiser.Text(DashboardStringKeys.Sales),
                    Formatter.Count(figures.Transactions),
                    string.Empty,
                    IsPending: false,
                    HasFailed: false,
                    intent));
            }
        }
    }

    /// <summary>The sections the owner chose, in the saved order, shelves and trend alike.</summary>
    private void RenderSections()
    {
        // All three lists are rebuilt on each pass and then reconciled into their bound
        // collections.
        sectionRows.Clear();
        trendRows.Clear();
        trendValues.Clear();

        // The trend's own loaded figures.
        if (arrived.TryGetValue(DashboardWidget.SalesTrend, out var week) && week.Days is not null)
        {
            // Each day gives a table row, formatted date and amount, and a plain number for the
            // chart values.
            foreach (var day in week.Days)
            {
                trendRows.Add(new DashboardTrendRowViewModel(
                    Formatter.BusinessDate(day.Day),
                    Formatter.Amount(day.Net),
                    (double)day.Net.ToDecimal()));
                trendValues.Add((double)day.Net.ToDecimal());
            }
        }

        // The shelf counts are filled only once the shelves widget has arrived with a summary;
        // otherwise both texts are empty.
        var shelf = arrived.TryGetValue(DashboardWidget.Shelves, out var arrivedShelf) ? arrivedShelf.Shelves : null;
        ShelvesLow = shelf is { } low ? Localiser.Text(DashboardStringKeys.ShelvesLow, Count(low.Low)) : string.Empty;
        ShelvesOut = shelf is { } out_ ? Localiser.Text(DashboardStringKeys.ShelvesOut, Count(out_.OutOfStock)) : string.Empty;

        // The sections in the owner's order.
        foreach (var widget in layout.Visible)
        {
            // The trend section appears when it has rows, is pending or has failed. A loaded trend
            // with no days adds no section.
            if (widget == DashboardWidget.SalesTrend && (trendRows.Count > 0 || pending.Contains(widget) || Failed(widget)))
            {
                sectionRows.Add(new DashboardTrendSectionViewModel(Localiser.Text(DashboardStringKeys.TrendHeading), pending.Contains(widget), Failed(widget)));
            }
            else if (widget == DashboardWidget.Shelves && (shelf is not null || pending.Contains(widget) || Failed(widget)))
            {
                sectionRows.Add(new DashboardShelvesSectionViewModel(
                    Localiser.Text(DashboardStringKeys.ShelvesHeading),
                    pending.Contains(widget),
                    Failed(widget)));
            }
        }

        Reconcile(Trend, trendRows);
        Reconcile(TrendValues, trendValues);
        // Sections are compared by SameSection, by state, so a freshly built section equal to the
        // shown one does not replace it.
        Reconcile(Sections, sectionRows, SameSection);
    }

    /// <summary>Whether a shown section can stay in place of the next one.</summary>
    private static bool SameSection(DashboardSectionViewModel shown, DashboardSectionViewModel next) =>
        shown.GetType() == next.GetType()
        && shown.Widget == next.Widget
        && string.Equals(shown.Heading, next.Heading, StringComparison.Ordinal)
        && shown.IsPending == next.IsPending
        && shown.HasFailed == next.HasFailed;

    /// <summary>
    /// Brings shown in line with next index by index. Equal items stay, differing ones are replaced
    /// in place, and the surplus tail is removed. For example, shown [A,B,C] and next [A,D]
    /// replaces B with D and drops C.
    /// </summary>
    private static void Reconcile<T>(ObservableCollection<T> shown, List<T> next, Func<T, T, bool>? same = null)
    {
        for (var index = 0; index < next.Count; index++)
        {
            if (index >= shown.Count)
            {
                shown.Add(next[index]);
            }
            else if (!(same?.Invoke(shown[index], next[index]) ?? EqualityComparer<T>.Default.Equals(shown[index], next[index])))
            {
                shown[index] = next[index];
            }
        }

        while (shown.Count > next.Count)
        {
            shown.RemoveAt(shown.Count - 1);
        }
    }

    /// <summary>Opens the arrange editor on the current layout.</summary>
    public void OpenArrange()
    {
        // The working copies start over from the saved layout each time the editor opens.
        workingOrder.Clear();
        workingHidden.Clear();

        // Only the widgets whose figures arrived and were not refused are offered for arranging.
        foreach (var widget in layout.Order.Where(Arrangeable))
        {
            workingOrder.Add(widget);
            if (layout.Hidden.Contains(widget))
            {
                workingHidden.Add(widget);
            }
        }

        ArrangeNotice = string.Empty;
        IsArrangeOpen = true;
        // Selects the first row, or None when there is nothing to arrange.
        FillArrangeRows(workingOrder.Count > 0 ? workingOrder[0] : DashboardWidget.None);
        Notify(nameof(IsArrangeOpen));
        Notify(nameof(ArrangeNotice));
    }

    public void CloseArrange()
    {
        // The working order is left as it is; OpenArrange clears it on the next open.
        IsArrangeOpen = false;
        ArrangeRows.Clear();
        Notify(nameof(IsArrangeOpen));
        Notify(nameof(ArrangeRows));
    }

    /// <summary>Moves the selected widget one position earlier (-1) or later (+1) in the working order.</summary>
    public void MoveSelected(int delta)
    {
        // Ignored when the editor is closed or no row is selected.
        if (!IsArrangeOpen || ArrangeSelection.Widget == DashboardWidget.None)
        {
            return;
        }

        // From order [Cash, Sales, Trend] with Sales selected, delta -1 gives position 1 and
        // destination 0, so [Sales, Cash, Trend]. At either end, a move past the edge is ignored.
        var position = workingOrder.IndexOf(ArrangeSelection.Widget);
        var destination = position + delta;
        if (position < 0 || destination < 0 || destination >= workingOrder.Count)
        {
            return;
        }

        var widget = workingOrder[position];
        workingOrder.RemoveAt(position);
        workingOrder.Insert(destination, widget);
        // The rows are rebuilt with the moved widget still selected.
        FillArrangeRows(widget);
    }

    /// <summary>Shows or hides the selected widget — the four core cards cannot be hidden.</summary>
    public void SetSelectedVisible(bool visible)
    {
        if (!IsArrangeOpen || ArrangeSelection.Widget == DashboardWidget.None)
        {
            return;
        }

        var widget = ArrangeSelection.Widget;
        // Hiding a core-four widget is refused; showing is always allowed.
        if (!visible && DashboardLayout.CoreFour.Contains(widget))
        {
            return;
        }

        if (visible)
        {
            workingHidden.Remove(widget);
        }
        else
        {
            workingHidden.Add(widget);
        }

        FillArrangeRows(widget);
    }

    /// <summary>Saves the working order through the sanctioned setting and shows the card grid again.</summary>
    public async Task SaveArrangeAsync(CancellationToken cancellationToken = default)
    {
        // Without an actor, the notice is set and the editor stays open with its working copies.
        var who = actor();
        if (who is null)
        {
            ArrangeNotice = Localiser.Text(DashboardStringKeys.ArrangeNoUser);
            Notify(nameof(ArrangeNotice));
            return;
        }

        // Collects the saved layout's arrangeable widgets and passes them to the service with the
        // working order and hidden set.
        var preserved = new HashSet<DashboardWidget>();
        foreach (var widget in layout.Order.Where(Arrangeable))
        {
            preserved.Add(widget);
        }

        var result = await layouts
            .SaveAsync(who, scope(), workingOrder, workingHidden, preserved, cancellationToken)
            .ConfigureAwait(true);
        // Whatever the verdict, the page adopts the layout the service returns.
        layout = result.Layout;
        // Any verdict beyond Saved, Unchanged and NoUser is shown as refused.
        ArrangeNotice = Localiser.Text(result.Verdict switch
        {
            DashboardLayoutSaveVerdict.Saved => DashboardStringKeys.ArrangeSaved,
            DashboardLayoutSaveVerdict.Unchanged => DashboardStringKeys.ArrangeUnchanged,
            DashboardLayoutSaveVerdict.NoUser => DashboardStringKeys.ArrangeNoUser,
            _ => DashboardStringKeys.ArrangeRefused,
        });
        // The editor closes after any answered save, and the page re-renders and announces
        // everything.
        IsArrangeOpen = false;
        ArrangeRows.Clear();
        Render();
        Announce();
    }

    /// <summary>A widget may appear in the editor only once its figure has arrived and was not refused.</summary>
    private bool Arrangeable(DashboardWidget widget) =>
        arrived.TryGetValue(widget, out var update) && update.Outcome != DashboardWidgetOutcome.Withheld;

    /// <summary>
    /// Rebuilds one row per widget in the working order and re-selects the given widget.
    /// </summary>
    private void FillArrangeRows(DashboardWidget select)
    {
        var removedState = Localiser.Text(DashboardStringKeys.ArrangeRemoved);
        var pinned = Localiser.Text(DashboardStringKeys.ArrangeAlwaysShown);
        IsRepopulating = true;
        ArrangeRows.Clear();
        foreach (var widget in workingOrder)
        {
            var hidden = workingHidden.Contains(widget);
            // True when the widget is outside CoreFour; those rows carry no pinned text.
            var core = !DashboardLayout.CoreFour.Contains(widget);
            ArrangeRows.Add(new DashboardArrangeRowViewModel(
                widget,
                NameOfWidget(widget),
                hidden,
                core,
                hidden ? removedState : core ? string.Empty : pinned));
        }

        // Falls back to the first row, or to Empty when there are no rows.
        ArrangeSelection = ArrangeRows.FirstOrDefault(
            row => row.Widget == select,
            ArrangeRows.Count > 0 ? ArrangeRows[0] : DashboardArrangeRowViewModel.Empty)!;
        IsRepopulating = false;
        Notify(nameof(ArrangeRows));
        Notify(nameof(ArrangeSelection));
    }

    /// <summary>
    /// A widget without its own caption is named with the page title.
    /// </summary>
    private string NameOfWidget(DashboardWidget widget) => widget switch
    {
        DashboardWidget.Cash => Localiser.Text(DashboardStringKeys.Cash),
        DashboardWidget.StockValue => Localiser.Text(DashboardStringKeys.StockValue),
        DashboardWidget.Receivables => Localiser.Text(DashboardStringKeys.Receivables),
        DashboardWidget.TodaysProfit => Localiser.Text(DashboardStringKeys.Profit),
        DashboardWidget.TodaysSales => Localiser.Text(DashboardStringKeys.WidgetSales),
        DashboardWidget.SalesTrend => Localiser.Text(DashboardStringKeys.TrendHeading),
        DashboardWidget.Shelves => Localiser.Text(DashboardStringKeys.ShelvesHeading),
        _ => Localiser.Text(DashboardStringKeys.Title),
    };

    private bool Failed(DashboardWidget widget)
        => arrived.TryGetValue(widget, out var update) && update.Outcome == DashboardWidgetOutcome.Failed;

    private DashboardCardViewModel Skeleton(ResourceKey caption, string note)
        => new(Localiser.Text(caption), string.Empty, note, IsPending: true, HasFailed: false);

    private DashboardCardViewModel Broken(ResourceKey caption, string note)
        => new(Localiser.Text(caption), string.Empty, note, IsPending: false, HasFailed: true);

    private string NameOfPreset(ReportPreset preset)
        => Presets.FirstOrDefault(choice => choice.Preset == preset)!.Name;

    /// <summary>
    /// Pending gives a placeholder and failure gives a broken card. An arrival with an amount gives
    /// a real card; anything else, such as a withheld widget, adds no card.
    /// </summary>
    private void Add(DashboardWidget widget, ResourceKey caption, string note)
    {
        if (pending.Contains(widget))
        {
            cards.Add(Skeleton(caption, note));
        }
        else if (Failed(widget))
        {
            cards.Add(Broken(caption, note));
        }
        else if (arrived.TryGetValue(widget, out var update) && update.Amount is { } amount)
        {
            cards.Add(new DashboardCardViewModel(
                Localiser.Text(caption),
                Formatter.Amount(amount),
                note,
                IsPending: false,
                HasFailed: false,
                IntentFor(widget)));
        }
    }

    /// <summary>
    /// Supplies the "count" argument to the shelf texts, formatted in the invariant culture.
    /// </summary>
    private static Dictionary<string, string> Count(int howMany) => new(StringComparer.Ordinal)
    {
        ["count"] = howMany.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Every card intent carries the applied filter, so the report opens on the same scope as the
    /// figure.
    /// </summary>
    private ReportIntent IntentFor(DashboardWidget widget)
        => IntentTo(DashboardWidgets.TargetOf(widget), applied);

    /// <summary>
    /// Computes a reading's target and seeds the named filters from this page's — so the report
    /// opens on the same scope as the number the user was just shown. The target must be permitted:
    /// a card that could be tapped into a forbidden report would bypass the navigation rule.
    /// </summary>
    private ReportIntent IntentTo(ReportTarget target, ReportFilter filter)
    {
        if (target == ReportTarget.None)
        {
            return ReportIntent.NotClickable;
        }

        var destination = ReportRoutes.DestinationOf(target);
        if (destination == NavigationDestination.None)
        {
            return ReportIntent.NotClickable;
        }

        // The target is permitted only if the navigation generated for the current permissions has
        // an entry for its destination.
        var permitted = NavigationGenerator
            .Generate(permissions)
            .Any(entry => entry.Destination == destination);

        return permitted ? new ReportIntent(target, filter) : ReportIntent.NotClickable;
    }
}
