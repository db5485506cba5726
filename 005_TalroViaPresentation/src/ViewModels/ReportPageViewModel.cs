using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One report as its tab shows it. The tab runs the report for the chosen period and
/// filters, then shows the sheet, the tiles, the figure and the export.</summary>
[EditionFeature(Feature.DailyReports)]
public sealed partial class ReportPageViewModel : LocalisedViewModel
{
    /// Rows asked for on screen.
    public const int ScreenRowLimit = 500;

    /// Rows an exported file keeps at most.
    public const int ExportRowLimit = 100_000;

    /// Rows shown per screenful of the table — the same rule for every report.
    public const int TablePageSize = 25;

    /// The chip the period picker takes up. It is never removable.
    private const string PeriodChipKey = "period";

    /// The duration choices this tab offers by default. A report whose period is not among them
    /// gets it inserted before the last one.
    private static readonly ReportPreset[] PeriodPresets =
    [
        ReportPreset.Today,
        ReportPreset.Yesterday,
        ReportPreset.ThisWeek,
        ReportPreset.ThisMonth,
        ReportPreset.Custom,
    ];

    private readonly ReportHostServices services;
    private readonly ReportTabOptions options;
    private readonly ValueFormatter wholeRupees;
    private ReportHostFilters filters;
    private int registerCount;
    private bool filtersBuilt;
    private bool filtersRebuild;
    private Task? filtersReading;
    private readonly List<ReportsFilterPrefill> pendingPrefills = [];
    private DataFreshness? lastFreshness;
    private CancellationTokenSource? running;
    private ReportSheet? sheet;
    private string blockedText = string.Empty;
    private IReadOnlyList<ReportRowView> allRows = [];
    private IReadOnlyList<ReportRowView> newestFirstRows = [];
    private ReportFilter shownFilter;
    private ReportRunRequest shownRequest;
    private IReadOnlyList<Views.ChipOption> variantChips = [];
    private Views.ChipOption? selectedVariant;
    private ReportRange? comparedRange;
    private bool compareOn;
    private bool opened;
    private bool stale;
    private ReportPageState state;
    private Avalonia.Controls.Control? figure;
    private ReportExportViewModel? exportDialog;
    private bool isExporting;

    public ReportPageViewModel(
        ReportHostServices services,
        ReportDefinition definition,
        ReportTabOptions options,
        ReportFrameText text,
        ReportPreset period)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(text);
        this.services = services;
        this.options = options;
        Definition = definition;
        Text = text;
        // A formatter with no decimals, used only for the text the report run draws. The screen's
        // own counts and percents still use the shared formatter.
        wholeRupees = new ValueFormatter(services.Formatter.Profile with { DisplayDecimals = 0 },
            services.Formatter.TimeZone, services.Formatter.Calendar);
        // With a single variant there is nothing to choose, so the chips stay empty and
        // SelectedVariant stays null.
        if (options.Variants.Count > 1)
        {
            variantChips = [.. options.Variants.Select(each => new Views.ChipOption(
                each.Key, services.Localiser.Text(each.Label), string.Empty, Views.StatTone.Neutral))];
            selectedVariant = variantChips[0];
        }
        filters = ReportHostFilters.Unloaded(services.Localiser);
        var presets = PeriodPresets.ToList();
        // Inserting before the last preset keeps KhataEntireHistory at the end, so a report whose
        // own period is not among the defaults still sees its period among the short ranges. A
        // period already listed is not added twice.
        if (!presets.Contains(period)) presets.Insert(presets.Count - 1, period);
        Period = new DurationPickerViewModel(services.Localiser, services.Formatter, services.Today,
            services.FirstDayOfWeek, null, presets, period, null, null, null);
        // Applying a period always loads, even before the tab was first opened; LoadCoreAsync then
        // marks the tab opened.
        Period.Applied += (_, _) => _ = LoadAsync();
        FiltersPanel = new ReportFiltersViewModel(text, Name, filters.Groups());
        FiltersPanel.ApplyRequested += (_, _) => _ = LoadAsync();
        FiltersPanel.CloseRequested += (_, _) => IsFiltersOpen = false;
        TableChrome = Views.TableChromeText.From(services.Localiser, services.Formatter);
        // The shown filter starts from the unloaded filters, so the chips have something to follow
        // before the first run.
        shownFilter = filters.ToFilter(Period.Selection.Range, Period.Selection.Preset);
        RenderFilters();
    }

    public Views.TableChromeText TableChrome { get; private set; }

    /// <summary>The report's display variants; empty when the report has fewer than two. Switching
    /// the selected one loads again.</summary>
    public IReadOnlyList<Views.ChipOption> VariantChips => variantChips;

    /// On only with more than one variant.
    public bool HasVariants => variantChips.Count > 1;

    public Views.ChipOption? SelectedVariant
    {
        get => selectedVariant;
        set
        {
            // A chip that is not one of this tab's own instances is ignored, as are a null and a
            // repeat of the current choice. Only an opened tab loads again; an unopened one picks
            // up the choice at its first visit.
            if (value is null || ReferenceEquals(value, selectedVariant) || !variantChips.Contains(value)) return;
            selectedVariant = value;
            Notify();
            if (opened) _ = LoadAsync();
        }
    }

    /// <summary>The catalogue entry this tab shows.</summary>
    public ReportDefinition Definition { get; }

    /// <summary>The family of the report this tab shows.</summary>
    public ReportFamily Family => Definition.Family;

    // The sheet's own title wins once made, so a variant such as Sales by brand is named as it is.
    public string Name => sheet?.Title is { Length: > 0 } title ? title : services.Localiser.Text(ResourceKey.For(Definition.NameKey));

    /// <summary>The tab's flyout words.</summary>
    public ReportFrameText Text { get; }

    public DurationPickerViewModel Period { get; }

    /// <summary>The period picker the figure uses, or null where the report's period is fixed.</summary>
    public DurationPickerViewModel? BarPeriod => options.PeriodFixed ? null : Period;

    /// <summary>The filter the last run sent. The chips and the sheet both follow it.</summary>
    public ReportFilter ShownFilter => shownFilter;

    public ReportPageState State => state;

    public bool IsLoading => State == ReportPageState.Loading;
    public bool IsReady => State == ReportPageState.Ready;
    public bool IsEmpty => State == ReportPageState.Empty;
    public bool IsBlocked => State == ReportPageState.Blocked;

    public string BlockedText => blockedText;

    public string LoadingName => services.Localiser.Text(ReportsHostStringKeys.Loading);

    public ReportSheet? Sheet => sheet;
    public int MoreCount { get; private set; }
    public string MoreCountText => services.Formatter.Count(MoreCount);

    public bool CanExport =>
        State == ReportPageState.Ready
        && services.Exports.ContainsKey(Family)
        && services.Permissions.Has(Definition.Export);

    public bool ShowCompare => compareOn || (sheet?.Tiles?.Count > 0);

    /// <summary>Run the comparison alongside. Switching it loads again.</summary>
    public bool CompareOn
    {
        get => compareOn;
        set
        {
            if (compareOn == value) return;
            compareOn = value;
            Notify();
            if (opened) _ = LoadAsync();
        }
    }

    /// <summary>The period the last run compared against, so a tile's change can name it.</summary>
    public ReportRange? ComparedRange => comparedRange;

    public IReadOnlyList<ReportTileView> Tiles { get; private set; } = [];

    public bool HasTiles => Tiles.Count > 0 && State is ReportPageState.Ready or ReportPageState.Empty;

    public int TotalRows => allRows.Count;

    /// <summary>Pages of the sheet's rows (<see cref="TablePageSize"/> each); 0 when the whole
    /// sheet fits.</summary>
    public int PageCount => allRows.Count <= TablePageSize ? 0 : (allRows.Count + TablePageSize - 1) / TablePageSize;

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamped to the last page, so a stale index after fewer rows arrive cannot run past
            // the end. With no pages the only index is 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex) return;
            pageIndex = clamped;
            Rows = PageOfRows();
            Notify();
            Notify(nameof(Rows));
        }
    }

    private int pageIndex;

    /// Newest first by default; the date column's header flips it.
    private bool dateOldestFirst;
    public bool DateOldestFirst => dateOldestFirst;
    public bool HasDateColumn => Columns.Any(column => column.SortsByDate);

    public void SortByDate(bool oldestFirst)
    {
        // Without a date column there is nothing to sort by, and asking for the order already
        // shown changes nothing.
        if (!HasDateColumn || dateOldestFirst == oldestFirst) return;
        dateOldestFirst = oldestFirst;
        // Re-sorted from the newest-first copy each time rather than by reversing allRows, so the
        // undated rows keep their original order at the end.
        allRows = DateOrdered(newestFirstRows, oldestFirst);
        // Back to the first page, since the old page's rows no longer lie on that page.
        pageIndex = 0;
        Rows = PageOfRows();
        Notify(nameof(DateOldestFirst));
        Notify(nameof(PageIndex));
        Notify(nameof(Rows));
    }

    public ReportRowView? TotalsRow { get; private set; }

    public bool HasNotices => Notices.Count > 0 && State is ReportPageState.Ready or ReportPageState.Empty;

    /// The message row is shown when an export can be revealed or there are notices.
    public bool HasMessages => CanRevealExport || HasNotices;

    public IReadOnlyList<ReportColumnView> Columns { get; private set; } = [];
    public IReadOnlyList<ReportRowView> Rows { get; private set; } = [];
    public IReadOnlyList<string> Notices { get; private set; } = [];
    public string BoundedText { get; private set; } = string.Empty;
    /// <summary>“Showing N of M rows.” — shown only when more rows were found than shown.</summary>
    public bool HasBoundedText => BoundedText.Length > 0 && State == ReportPageState.Ready;

    /// The report's figure beside the sheet, built from each sheet by the tab's options; null
    /// when the report has none or the sheet is empty.
    public Avalonia.Controls.Control? Figure => figure;
    public bool HasFigure => Figure is not null && State == ReportPageState.Ready;
    /// The empty state's two detail lines and its recovery actions.
    public string EmptyReason { get; private set; } = string.Empty;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string? EmptyPrimaryText { get; private set; }
    public string? EmptySecondaryText { get; private set; }
    public string MadeText { get; private set; } = string.Empty;

    public IReadOnlyList<ReportFilterButton> FilterButtons { get; private set; } = [];

    public IReadOnlyList<ReportFilterChip> Chips { get; private set; } = [];

    /// <summary>The filters panel.</summary>
    public ReportFiltersViewModel FiltersPanel { get; }

    /// Whether the filters panel is open.
    public bool IsFiltersOpen
    {
        get => isFiltersOpen;
        private set
        {
            if (isFiltersOpen == value) return;
            isFiltersOpen = value;
            Notify();
        }
    }

    private bool isFiltersOpen;

    /// First visit loads; later visits just show the tab, unless it was marked stale, in
    /// which case it refreshes.
    public Task OpenAsync()
    {
        // A repeat visit loads nothing unless MarkStale was called in between.
        if (opened)
            return stale ? RefreshAsync() : Task.CompletedTask;
        opened = true;
        return LoadAsync();
    }

    /// Marks an opened tab for a refresh at its next visit.
    public void MarkStale()
    {
        // A tab that was never opened will load fully on its first visit anyway, so there is
        // nothing to mark.
        if (!opened) return;
        stale = true;
    }

    /// Reload, keeping the sheet on screen until the new one is built. A preset whose range has
    /// moved since it was picked (the day changed) is picked again first.
    public Task RefreshAsync()
    {
        if (!opened) return OpenAsync();
        var selection = Period.Selection;
        // Custom ranges are left alone. A preset such as Today, picked yesterday, would otherwise
        // keep showing yesterday's dates after the day rolls over.
        if (selection.Preset != ReportPreset.Custom
            && Period.AvailablePresets.Contains(selection.Preset)
            && ReportRange.Of(selection.Preset, services.Today(), services.FirstDayOfWeek()) != selection.Range)
            Period.Select(selection.Preset);
        // Rebuild the filters only when they were built and the panel is not open.
        filtersRebuild = filtersBuilt && !IsFiltersOpen;
        return LoadCoreAsync(keepShown: true);
    }

    public Task LoadAsync() => LoadCoreAsync(keepShown: false);

    private async Task LoadCoreAsync(bool keepShown)
    {
        // Any load, even one from a period or filter change before the first visit, counts as
        // opening the tab.
        opened = true;
        stale = false;
        // Starting a new run cancels the one before; `running` always names the newest run, and
        // every later step checks it before touching the screen.
        running?.Cancel();
        var cancel = new CancellationTokenSource();
        running = cancel;
        // A refresh keeps the old sheet visible only if there is one; otherwise it shows the
        // loading state like any load.
        bool keep = keepShown && sheet is not null;
        if (!filtersBuilt || pendingPrefills.Count > 0 || filtersRebuild)
        {
            if (!keep) SetState(ReportPageState.Loading);
            try
            {
                // Read again while a prefill or a rebuild arrived during the last read.
                while (!filtersBuilt || pendingPrefills.Count > 0 || filtersRebuild)
                    await ReadFiltersAsync().ConfigureAwait(true);
            }
            catch (Exception fault) when (fault is not OutOfMemoryException)
            {
                // Only the newest run may block the tab; an older run that fails after being
                // replaced leaves the screen alone.
                if (ReferenceEquals(running, cancel)) Block(services.Localiser.Text(ReportsHostStringKeys.Failed));
                return;
            }
            // A newer load started during the filter read, and that load will finish the job.
            if (!ReferenceEquals(running, cancel)) return;
        }
        var filter = filters.ToFilter(Period.Selection.Range, Period.Selection.Preset);
        RenderFilters();
        var actor = services.Actor();
        // With no actor the run cannot go ahead, so the tab shows the refused state and runs
        // nothing.
        if (actor is null) { Block(services.Localiser.Text(ReportsHostStringKeys.Refused)); return; }
        // Reports that need a subject, such as a chosen party, show the subject's prompt instead
        // of running until one is picked.
        if (filters.NeedsSubject && filters.SubjectValue is null)
        {
            Block(options.Subject is { } subject ? services.Localiser.Text(subject.Prompt) : string.Empty);
            return;
        }
        // The screen asks for at most ScreenRowLimit rows; an export asks again with its own
        // limit.
        var request = Request(filter, ScreenRowLimit);
        if (!keep) SetState(ReportPageState.Loading);
        ReportRun run;
        DataFreshness? freshness;
        try { (run, freshness) = await RunMeasuredAsync(actor, request, cancel.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            if (ReferenceEquals(running, cancel)) Block(services.Localiser.Text(ReportsHostStringKeys.Failed));
            return;
        }
        // Both checks are needed: the token catches a Cancel call that came after the run
        // returned, and the reference catches a newer load that has already started.
        if (cancel.IsCancellationRequested || !ReferenceEquals(running, cancel)) return;
        // The shown filter, request and compare range move only once a run succeeds, so the chips,
        // the scope line and the drill targets always describe the sheet on screen.
        shownFilter = filter;
        shownRequest = request;
        comparedRange = request.CompareWith;
        lastFreshness = freshness;
        Show(run);
    }

    /// <summary>Open the filters panel.</summary>
    public void OpenFilters()
    {
        FiltersPanel.Begin();
        IsFiltersOpen = true;
    }

    /// <summary>Remove one chip's filter and load again.</summary>
    public Task RemoveChipAsync(string key)
    {
        // A key with no active filter to reset, such as the period chip, does nothing and does not
        // load.
        if (!filters.Reset(key)) return Task.CompletedTask;
        return LoadAsync();
    }

    /// <summary>“Clear all filters”: resets the filters and the period, then loads again.</summary>
    public Task ClearAllAsync()
    {
        filters.ResetAll();
        Period.Reset();
        return LoadAsync();
    }

    /// <summary>The empty state's recovery: take off the last active filter.</summary>
    public Task TakeOffLastFilterAsync()
    {
        if (filters.LastActive() is not { } last) return Task.CompletedTask;
        return RemoveChipAsync(last.Item1);
    }

    /// <summary>The empty state's recovery: show this year instead.</summary>
    public Task ShowThisYearAsync()
    {
        Period.Select(ReportPreset.ThisYear);
        return LoadAsync();
    }

    /// <summary>A click on a row: opens its drill target if it has one.</summary>
    public bool Open(ReportRowView row)
    {
        // The drill carries the shown filter, not the panel's draft, so the target opens with the
        // same scope as the row.
        if (row is { IsClickable: true, Drill: { } drill }) return services.Navigation.Open(drill, shownFilter);
        return false;
    }

    /// <summary>Pre-fill the filters for a navigation to this tab. A carried range that is in
    /// order is selected at once; the rest is applied at the next filter read.</summary>
    public void Prefill(ReportsFilterPrefill prefill)
    {
        ArgumentNullException.ThrowIfNull(prefill);
        // A range given backwards is not selected; the rest of the prefill still waits in the
        // queue for the next filter read.
        if (prefill.From is { } from && prefill.To is { } to && from <= to)
            Period.SelectRange(new ReportRange(from, to));
        pendingPrefills.Add(prefill);
        RenderFilters();
    }

    /// <summary>Stop the run if it is still going.</summary>
    public void Cancel() => running?.Cancel();

    /// <summary>The language changed: every text this tab shows is read again.</summary>
    protected override void Resolve()
    {
        TableChrome = Views.TableChromeText.From(services.Localiser, services.Formatter);
        RenderFilters();
        // With no sheet there is no made line or empty state to reword; a blocked tab keeps its
        // blocked text in the old language.
        if (sheet is not null)
        {
            RenderMade();
            RenderEmpty();
        }
    }

    /// One filter read at a time: a caller that comes while one runs awaits that same read.
    private Task ReadFiltersAsync() => filtersReading ??= ReadFiltersCoreAsync();

    private async Task ReadFiltersCoreAsync()
    {
        try
        {
            // The flags and the queue are taken and cleared before the await, so anything that
            // arrives during the read is left for the next pass of the loop in LoadCoreAsync.
            bool build = !filtersBuilt || filtersRebuild;
            filtersRebuild = false;
            var prefills = pendingPrefills.ToArray();
            pendingPrefills.Clear();
            var (built, registerCount, names, subjectNames) = await Task.Run(() => ReadFilters(build, prefills))
                .ConfigureAwait(true);
            if (built is not null)
            {
                // A rebuild after the first keeps every active choice.
                if (filtersBuilt) built.CarryFrom(filters);
                filters = built;
                this.registerCount = registerCount;
                filtersBuilt = true;
                FiltersPanel.Populate(filters.Groups());
            }
            // Every name these prefills can need, resolved in the read above.
            var known = new PrefetchedNames(services.Sources, names);
            foreach (var prefill in prefills)
            {
                filters.Prefill(prefill, known);
                if (prefill.Subject is { Length: > 0 } key && options.Subject is not null)
                    filters.ChooseSubject(key, subjectNames.GetValueOrDefault(key));
            }
            RenderFilters();
        }
        finally { filtersReading = null; }
    }

    /// Off the UI thread: builds the filters when asked and looks up every name the prefills
    /// carry.
    private ReportPageViewModel.FilterReads ReadFilters(bool build, IReadOnlyList<ReportsFilterPrefill> prefills)
    {
        ReportHostFilters? built = null;
        int registerCount = 0;
        if (build)
        {
            built = new ReportHostFilters(Definition, options, services.Sources, services.Permissions, services.Localiser);
            // Counted with the build only; a pass that only applies prefills returns 0, and the
            // caller ignores it because Built is null.
            registerCount = services.Sources.Choices(ReportDimensions.Register).Count;
        }
        var names = new Dictionary<(ReportDimensions Dimension, Guid Uid), string>();
        var subjectNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prefill in prefills)
        {
            // Only the ids a prefill carries are looked up; the missing ones are skipped.
            foreach (var (dimension, uid) in new (ReportDimensions, Guid?)[]
                { (ReportDimensions.Customer, prefill.CustomerUid), (ReportDimensions.Supplier, prefill.SupplierUid), (ReportDimensions.Product, prefill.ProductUid) })
                if (uid is { } id) names[(dimension, id)] = services.Sources.NameOf(dimension, id);
            if (prefill.Subject is { Length: > 0 } key && options.Subject is { } subject)
                subjectNames[key] = subject.NameOf?.Invoke(key)
                    ?? (Guid.TryParse(key, out var parsed) && subject.Dimension != ReportDimensions.None
                            ? services.Sources.NameOf(subject.Dimension, parsed) : null)!;
        }
        return new ReportPageViewModel.FilterReads(built, registerCount, names, subjectNames);
    }

    private sealed record FilterReads(
        ReportHostFilters? Built, int RegisterCount,
        IReadOnlyDictionary<(ReportDimensions Dimension, Guid Uid), string> Names,
        IReadOnlyDictionary<string, string> SubjectNames);

    /// Names answer from what the read resolved up front; everything else defers to the
    /// wrapped source.
    private sealed class PrefetchedNames(
        IReportFilterSources inner, IReadOnlyDictionary<(ReportDimensions Dimension, Guid Uid), string> names)
        : IReportFilterSources
    {
        public IReadOnlyList<ReportFilterOption> Choices(ReportDimensions dimension) => inner.Choices(dimension);

        public Task<IReadOnlyList<ReportFilterOption>> SearchAsync(
            ReportDimensions dimension, string term, CancellationToken cancellationToken)
            => inner.SearchAsync(dimension, term, cancellationToken);

        public string NameOf(ReportDimensions dimension, Guid uid)
            => names.GetValueOrDefault((dimension, uid))!;
    }

    /// Off the UI thread: runs the report and, when it produced a sheet, reads how fresh the
    /// data is. The token is the tab's own, so a newer run or a closed tab stops it.
    private Task<(ReportRun Run, DataFreshness? Freshness)> RunMeasuredAsync(
        UserActor actor, ReportRunRequest request, CancellationToken token)
    {
        // The report words are built here on the UI thread, because they read the period picker
        // and the filters.
        var words = Words(request.Filter);
        var definition = Definition;
        var runs = services.Runs;
        var freshness = services.Freshness;
        return Task.Run<(ReportRun Run, DataFreshness? Freshness)>(async () =>
        {
            var run = await runs.RunAsync(definition, request, actor, words, token).ConfigureAwait(false);
            // Freshness is read only for a successful run with a sheet; refused and blocked runs
            // get null.
            return (run, run.Verdict == ReportRunVerdict.Produced && run.Sheet is not null ? freshness.Read() : null);
        }, token);
    }

    /// The run this tab asks for: the filter, at most <paramref name="rowLimit"/> rows, the chosen subject and
    /// variant, and — with compare on — the period of the same length just before the filter's.
    private ReportRunRequest Request(ReportFilter filter, int rowLimit) => new(filter, rowLimit)
    {
        CompareWith = compareOn && !filter.Range.IsEmpty
            ? new ReportRange(filter.Range.From.AddDays(-filter.Range.Days), filter.Range.From.AddDays(-1))
            : null,
        Subject = filters.SubjectValue,
        Variant = selectedVariant?.Key,
    };

    /// Saves the sheet as the chosen file, read again whole when the screen's copy was cut at its
    /// row limit, and with or without the filter lines; the notifier says how it went.
    private async Task ExportAsync(ReportExportRequest choice)
    {
        if (sheet is not { } shown || !services.Exports.TryGetValue(Family, out var export)) return;
        var actor = services.Actor();
        if (actor is null) { SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportRefused), ExportTone.Warning); return; }
        var made = shown;
        if (IsBounded)
        {
            var whole = await RunAsync(actor, Request(shownFilter, ExportRowLimit), CancellationToken.None).ConfigureAwait(true);
            if (whole.Verdict == ReportRunVerdict.Produced && whole.Sheet is { } all) made = all;
        }
        if (!choice.PrintFilters) made = made with { Filters = [] };
        var folder = services.Files.Folder();
        var outcome = await export.InvokeAsync(actor, new ReportFileRequest(made, choice.Format, folder), CancellationToken.None).ConfigureAwait(true);
        Say(outcome, folder);
    }

    /// Off the UI thread: runs the report with the tab's cancellation token.
    private Task<ReportRun> RunAsync(UserActor actor, ReportRunRequest request, CancellationToken token)
    {
        var words = Words(request.Filter);
        var definition = Definition;
        var runs = services.Runs;
        return Task.Run(() => runs.RunAsync(definition, request, actor, words, token), token);
    }

    private ReportText Words(ReportFilter filter)
    {
        var now = services.Now();
        return new ReportText(
            key => services.Localiser.Text(ResourceKey.For(key)), wholeRupees, now, wholeRupees.DateAndTime(now),
            FilterLines(filter));
    }

    /// <summary>The sheet's filter lines: the period line, then the chips, then the scope.</summary>
    private List<string> FilterLines(ReportFilter filter)
    {
        // The period line comes first, matching the period chip at the head of Chips.
        List<string> lines = [ReportMadeLine.Join(Period.Name, Period.Dates)];
        lines.AddRange(filters.Chips().Select(chip => chip.Text));
        lines.Add(Scope(filter));
        return lines;
    }

    private void Show(ReportRun run)
    {
        switch (run.Verdict)
        {
            // A success that carries no sheet falls through to the default "not projected" block.
            case ReportRunVerdict.Produced when run.Sheet is { } sheet:
                this.sheet = sheet;
                FiltersPanel.ReportName = Name;
                RenderSheet(sheet);
                SetState(sheet.IsEmpty ? ReportPageState.Empty : ReportPageState.Ready);
                break;
            case ReportRunVerdict.Refused:
                Block(services.Localiser.Text(ReportsHostStringKeys.Refused));
                break;
            // A blocked run without a notice key also falls through to the default.
            case ReportRunVerdict.UnavailableByConstruction when !string.IsNullOrEmpty(run.NoticeKey):
                Block(services.Localiser.Text(ResourceKey.For(run.NoticeKey)));
                break;
            default:
                Block(services.Localiser.Text(ReportsHostStringKeys.NotProjected));
                break;
        }
    }

    /// <summary>
    /// Everything sheet-derived is cleared together, so a blocked tab shows no stale rows, tiles,
    /// figure or reveal offer next to its message.
    /// </summary>
    private void Block(string why)
    {
        sheet = null;
        blockedText = why;
        Columns = [];
        allRows = [];
        newestFirstRows = [];
        dateOldestFirst = false;
        pageIndex = 0;
        Rows = [];
        TotalsRow = null;
        // A reveal offer belongs to an earlier sheet and must not outlive it.
        ForgetExportedFile();
        Tiles = [];
        Notices = [];
        BoundedText = string.Empty;
        figure = null;
        MadeText = string.Empty;
        SetState(ReportPageState.Blocked);
    }

    private void RenderSheet(ReportSheet produced)
    {
        int width = produced.Headings.Count;
        // The first column that carries a date — not blindly the first cell: a sheet whose
        // leading cell is a number must still sort by its date.
        int dateColumn = -1;
        // Rows are scanned until one has a dated cell, and the first such column is used. A sheet
        // with no dated cell keeps -1, so no column sorts by date and the rows stay in the sheet's
        // order.
        foreach (var probe in produced.Body)
        {
            for (int index = 0; index < probe.Values.Count && dateColumn < 0; index++)
                if (probe.Values[index].At is not null) dateColumn = index;
            if (dateColumn >= 0) break;
        }
        // A width the tab's options set for a column wins; otherwise the kind's default.
        Columns = produced.Headings.Select((column, index) =>
            new ReportColumnView(column.Heading, ReportColumnView.TableKindOf(column.Kind),
                options.ColumnWidths?.TryGetValue(index, out double human) == true ? human : WidthOf(column.Kind, index))
            {
                // Any row may carry the series, not just the first one.
                IsTrend = produced.Body.Any(row => index < row.Values.Count && row.Values[index].Series is { Count: > 0 }),
                SortsByDate = index == dateColumn
            }).ToList();
        // Rows can open only drill targets that navigation reports it can open; the totals row is
        // never clickable.
        var rows = produced.Body.Select(row => ReportRowView.From(row, width,
            services.Navigation.CanOpen, isTotals: false)).ToList();
        IReadOnlyList<ReportRowView> shown = rows;
        // New sheets always start newest first on page one, whatever order the previous sheet was
        // in.
        newestFirstRows = dateColumn >= 0 ? DateOrdered(shown, oldestFirst: false)
            : shown;
        dateOldestFirst = false;
        allRows = newestFirstRows;
        pageIndex = 0;
        Rows = PageOfRows();
        ForgetExportedFile();
        // Built at the sheet's full width so its cells line up under the body's columns.
        TotalsRow = produced.Totals is { } totals ? ReportRowView.From(totals, width, _ => false, isTotals: true) : null;
        Notices = produced.Warnings;
        // “Showing the first N of M rows” only when more rows were found than shown.
        BoundedText = produced.RowsFound is { } total && total > produced.Body.Count
            ? services.Localiser.Text(
                ReportsHostStringKeys.Bounded, Args(("from", services.Formatter.Count(1)), ("to", services.Formatter.Count(produced.Body.Count)), ("total", services.Formatter.Count(total))))
            : string.Empty;
        // An empty sheet never gets a figure, even if the options could draw one.
        figure = produced.IsEmpty ? null : options.Figure?.Invoke(produced);
        RenderTiles();
        RenderMade();
        RenderEmpty();
    }

    private IReadOnlyList<ReportRowView> PageOfRows()
        => allRows.Skip(pageIndex * TablePageSize).Take(TablePageSize).ToList();

    /// <summary>Initial column width: the leading column is wide, text columns wide, money
    /// columns in between and other numbers narrow.</summary>
    private static double WidthOf(ReportCellKind kind, int index)
        => index == 0 ? 200 : kind switch { ReportCellKind.Text => 160, ReportCellKind.Money => 120, _ => 110 };

    /// Dated rows first, newest first (or flipped to oldest first), then the rows without a
    /// date in their original order.
    private static IReadOnlyList<ReportRowView> DateOrdered(IReadOnlyList<ReportRowView> rows, bool oldestFirst)
    {
        // A stable sort, so dated rows that share a time keep the sheet's order; the reversal then
        // flips that for oldest first.
        var dated = rows.Where(row => row.At is not null).OrderByDescending(row => row.At!.Value).ToList();
        if (oldestFirst) dated.Reverse();
        var ordered = new List<ReportRowView>(dated);
        ordered.AddRange(rows.Where(row => row.At is null));
        return ordered;
    }

    private void RenderTiles()
    {
        if (sheet is not { } made)
        {
            Tiles = [];
            Notify(nameof(Tiles));
            Notify(nameof(HasTiles));
            return;
        }
        // With compare off, no tile shows a change, even if the last run carried a compared range.
        ReportRange? ago = compareOn ? comparedRange : null;
        string? label = ago is { } of
            ? services.Localiser.Text(ReportsHostStringKeys.ComparedOn, Args(("range", Period.DescribeRange(of))))
            : null;
        Tiles = [.. made.Tiles.Select(tile =>
        {
            var direction = ReportComparison.Direction(tile);
            // The rule is: no change text without a label and a direction. A fraction is rounded
            // to three places, away from zero, before formatting; a flat tile with no fraction
            // shows 0%.
            string? changed = label is null || direction is null ? null
                : (ReportComparison.Fraction(tile) is { } fraction ? services.Formatter.Percent(Math.Round(fraction, 3, MidpointRounding.AwayFromZero))
                    : direction == Views.StatDeltaDirection.Flat ? services.Formatter.Percent(0m) : null);
            return new ReportTileView(tile.Label, tile.Text, changed, changed is null ? null : label,
                direction ?? Views.StatDeltaDirection.Flat, tile.UpIsGood) { Caption = tile.Caption };
        })];
        Notify(nameof(Tiles));
        Notify(nameof(HasTiles));
    }

    private void RenderFilters()
    {
        var buttons = filters.Buttons();
        FilterButtons = buttons;
        // The "More filters" badge counts the filters set, whether their buttons show inline or
        // wait behind it; with nothing set it reads nothing.
        MoreCount = filters.ActiveCount;
        var chips = new[] { new ReportFilterChip(PeriodChipKey, ReportMadeLine.Join(Period.Name, Period.Dates), CanRemove: false) }
            .Concat(filters.Chips()).ToList();
        Chips = chips;
        Notify(nameof(FilterButtons));
        Notify(nameof(MoreCount));
        Notify(nameof(MoreCountText));
        Notify(nameof(Chips));
    }

    private void RenderMade()
    {
        if (sheet is not { } made)
        {
            MadeText = string.Empty;
            Notify(nameof(MadeText));
            return;
        }
        // Without a freshness reading the old made line is left as it was; RenderSheet runs before
        // lastFreshness is replaced by nothing, since it is set in LoadCoreAsync before Show.
        if (lastFreshness is not { } freshness) return;
        // The time is named only when the data allows it and it is not a derived clock.
        string made2 = freshness.MayShowAsOfTime && !freshness.AsOfIsDerivedClock
            ? services.Localiser.Text(ReportsHostStringKeys.MadeAt, Args(("time", services.Formatter.TimeOf(made.GeneratedAt))))
            : services.Localiser.Text(ReportsHostStringKeys.MadeUntimed);
        // Seeding takes priority over the incomplete notice; when neither applies, the part is
        // empty.
        string seeding = freshness.Seeding.IsSeeding
            ? services.Localiser.Text(ReportsHostStringKeys.FreshnessSeeding, Args(("upgraded", services.Formatter.Count(freshness.Seeding.TillsUpgraded)), ("known", services.Formatter.Count(freshness.Seeding.TillsKnown))))
            : freshness.MayBeIncomplete
                ? services.Localiser.Text(ReportsHostStringKeys.FreshnessIncomplete,
                                          Args(("outstanding", services.Formatter.Count(freshness.TerminalsOutstanding)), ("known", services.Formatter.Count(freshness.TerminalsKnown))))
                : string.Empty;
        // The scope follows the last run's filter, never the panel still being edited.
        MadeText = ReportMadeLine.Join(made2, Scope(shownFilter), seeding);
        Notify(nameof(MadeText));
    }

    /// Who the run covered: the chosen register when the filter named one, else all computers
    /// when there is more than one, else this computer.
    private string Scope(ReportFilter filter)
    {
        // The register's name is shown only when its button is active; a register id without an
        // active button falls back to the computer count.
        if (filter.RegisterUid is not null
            && filters.Buttons().FirstOrDefault(button => button.Key == "register") is { IsActive: true } chosen)
            return chosen.ValueText;
        return registerCount > 1
            ? services.Localiser.Plural(
                ReportsHostStringKeys.ScopeAllComputers, registerCount, Args(("count", services.Formatter.Count(registerCount))))
            : services.Localiser.Text(ReportsHostStringKeys.ScopeThisComputer);
    }

    /// <summary>The empty state's heading and reason, worded for filters or for the period alone,
    /// plus its two recoveries: take off the last filter, and show this year instead when that
    /// preset is offered and not already selected.</summary>
    private void RenderEmpty()
    {
        bool anyFilter = filters.ActiveCount > 0;
        string period = ReportMadeLine.Join(Period.Name, Period.Dates);
        EmptyHeading = services.Localiser.Text(anyFilter ? ReportsHostStringKeys.EmptyHeadingFiltered : ReportsHostStringKeys.EmptyHeadingPeriod);
        EmptyReason = anyFilter
            ? services.Localiser.Text(ReportsHostStringKeys.EmptyReasonFiltered, Args(("report", Name), ("period", period), ("filters", string.Join(", ", filters.Chips().Select(chip => chip.Text)))))
            : services.Localiser.Text(ReportsHostStringKeys.EmptyReasonPeriod, Args(("report", Name), ("period", period)));
        EmptySecondaryText = filters.LastActive() is { } last
            ? services.Localiser.Text(ReportsHostStringKeys.EmptyTakeOff, Args(("filter", last.Item2)))
            : null;
        // No "show this year" offer when it is already selected, or when the picker does not offer
        // it.
        EmptyPrimaryText = Period.Selection.Preset == ReportPreset.ThisYear
                           || !Period.AvailablePresets.Contains(ReportPreset.ThisYear)
            ? null : services.Localiser.Text(ReportsHostStringKeys.EmptyShowThisYear);
        Notify(nameof(EmptyHeading));
        Notify(nameof(EmptyReason));
        Notify(nameof(EmptySecondaryText));
        Notify(nameof(EmptyPrimaryText));
    }

    private void SetState(ReportPageState next)
    {
        state = next;
        // An empty name raises change for every property, since the state flags, Has* and
        // CanExport all depend on it.
        Notify(string.Empty);
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
        => pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    // ---- Export -------------------------------------------------------------------------

    /// The export dialog's view model while it is asking.
    public ReportExportViewModel? ExportDialog => exportDialog;

    public bool IsExportOpen
    {
        get => isExportOpen;
        private set { if (isExportOpen != value) { isExportOpen = value; Notify(); } }
    }
    public bool IsExporting => isExporting;
    public bool CanRevealExport => exportedPath.Length > 0;
    public string RevealText => services.Localiser.Text(ReportsHostStringKeys.ExportOpenFolder);

    /// Whether the sheet on screen may hold fewer rows than the report found: it filled the
    /// screen's ask, or more rows were found than shown.
    public bool IsBounded
    {
        get
        {
            if (sheet is not { } made) return false;
            // A body that fills the screen limit counts as possibly cut even when RowsFound is
            // absent.
            if (made.Body.Count >= ScreenRowLimit) return true;
            return made.RowsFound is { } total && total > made.Body.Count;
        }
    }

    /// Open the export dialog, named after the report.
    public void OpenExport()
    {
        if (sheet is not { } made || !CanExport) return;
        // A bounded sheet is described as the whole report, since the export asks again with its
        // own, larger limit.
        string detail = IsBounded ? services.Localiser.Text(ReportsHostStringKeys.ExportDetailWhole, Args(("count", services.Formatter.Count(made.Body.Count))))
            : services.Localiser.Plural(ReportsHostStringKeys.ExportDetailRows, made.Body.Count, Args(("count", services.Formatter.Count(made.Body.Count))));
        var dialog = new ReportExportViewModel(Text, Name, detail);
        // The dialog is closed before the export starts, so a failing export never leaves it open.
        dialog.Confirmed += (_, request) => { IsExportOpen = false; _ = ExportAsync(request); };
        dialog.CancelRequested += (_, _) => IsExportOpen = false;
        exportDialog = dialog;
        Notify(nameof(ExportDialog));
        IsExportOpen = true;
    }

    /// Open the saved file's folder.
    public Task RevealExportAsync() => exportedPath.Length == 0 ? Task.CompletedTask : services.Files.RevealAsync(exportedPath);

    private enum ExportTone { Info, Warning, Danger }

    private string exportedPath = string.Empty;
    private bool isExportOpen;

    private void Say(GuardedOutcome<ReportExportOutcome> outcome, string folder)
    {
        switch (outcome.Verdict)
        {
            case GuardVerdict.Executed:
                var result = outcome.Result;
                switch (result.Verdict)
                {
                    case ReportExportVerdict.Written:
                        // Only a save sets the reveal path; every other outcome goes through
                        // SayExport with a warning tone, which clears it.
                        exportedPath = result.Path!;
                        SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportSaved, Args(("file", Path.GetFileName(result.Path)!))), ExportTone.Info);
                        break;
                    case ReportExportVerdict.NothingToExport:
                        SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportNothing), ExportTone.Warning);
                        break;
                    case ReportExportVerdict.FolderRefused:
                        SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportFolderRefused, Args(("folder", folder))), ExportTone.Warning);
                        break;
                }
                break;
            case GuardVerdict.LicenceLocked:
                SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportLocked), ExportTone.Warning);
                break;
            default:
                SayExport(services.Localiser.Text(ReportsHostStringKeys.ExportRefused), ExportTone.Warning);
                break;
        }
    }

    /// Anything but a success clears the earlier file's reveal offer, so a warning never sits
    /// beside a Reveal that opens something else; the notifier follows the tone.
    private void SayExport(string notice, ExportTone tone)
    {
        // An info notice keeps the path that Say just set.
        if (tone is not ExportTone.Info) exportedPath = string.Empty;
        switch (tone)
        {
            case ExportTone.Info: services.Notifier.Info(notice); break;
            case ExportTone.Warning: services.Notifier.Warning(notice); break;
            default: services.Notifier.Danger(notice); break;
        }
        Notify(nameof(HasMessages));
        Notify(nameof(CanRevealExport));
    }

    private void ForgetExportedFile() => exportedPath = string.Empty;

    private void SetExporting(bool value)
    {
        isExporting = value;
        Notify(nameof(IsExporting));
    }
}
