/*
 * Fills the tab's source lists, keeps status and row-derived notifications in step, runs the
 * device-choice dialog, and drives both the preview refresh and the print or save path. The device
 * dialog builds one row view model per unit and puts the units that have a variant under shared
 * headers. It rebuilds DeviceShown whenever the filter changes, and adding units turns their
 * serial UIDs into lines off the UI thread. Preview edits go through ScheduleRefresh, which
 * cancels the previous request, snapshots the rows and output, and computes on the pool behind a
 * gate shared with sending. Only the request whose version still matches applies its plan to the
 * rows. SendRunAsync captures the same inputs, composes behind that gate, sends, moves a pre-cut
 * sheet's start label forward, and always schedules a fresh preview afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    /// <summary>
    /// Clears all four lists before refilling them, so each call replaces the sources rather than
    /// appending to them. Goods rows take the DocumentItems plural key and count rows take
    /// DocumentProducts. The three source flags are derived from these collections, so they are
    /// raised after the fill.
    /// </summary>
    void ApplySources(IReadOnlyList<LabelRunSourceDocument> goods, IReadOnlyList<LabelRunSourceDocument> counts, IReadOnlyList<BarcodeLabelsSourceChoice> categories, IReadOnlyList<BarcodeLabelsSourceChoice> suppliers)
    {
        GoodsDocuments.Clear();
        CountDocuments.Clear();
        Categories.Clear();
        Suppliers.Clear();
        foreach (var document in goods)
        {
            GoodsDocuments.Add(DocumentRow(document, BarcodeLabelsPrintStringKeys.DocumentItems));
        }

        foreach (var count in counts)
        {
            CountDocuments.Add(DocumentRow(count, BarcodeLabelsPrintStringKeys.DocumentProducts));
        }

        foreach (var choice in categories)
        {
            Categories.Add(choice);
        }

        foreach (var choice in suppliers)
        {
            Suppliers.Add(choice);
        }

        Notify(nameof(HasGoods));
        Notify(nameof(HasCounts));
        Notify(nameof(HasNoSources));
    }

    /// <summary>
    /// The name's date comes from DateOf and the date column from DateAndTime, both taken from the
    /// same At value. The size text picks its plural form from ProductCount and passes the
    /// formatted count as the "count" argument.
    /// </summary>
    BarcodeLabelsDocumentRow DocumentRow(LabelRunSourceDocument document, ResourceKey sizeKey)
    {
        var date = formatter.DateOf(document.At);

        return new BarcodeLabelsDocumentRow(
            document,
            document.Number,
            document.PartyName,
            formatter.DateAndTime(document.At),
            localiser.Plural(sizeKey, document.ProductCount, Args(("count", formatter.Count(document.ProductCount)))),
            localiser.Text(BarcodeLabelsPrintStringKeys.DocumentName, Args(
                ("number", document.Number),
                ("party", document.PartyName),
                ("date", date))));
    }

    string SizeText(int widthMicrometres, int heightMicrometres) =>
        localiser.Text(BarcodeLabelsPrintStringKeys.DesignSize, Args(
            ("width", Millimetres(widthMicrometres)),
            ("height", Millimetres(heightMicrometres))));

    /// <summary>
    /// Decimal division keeps the fraction that integer division would drop, for example 12500 µm
    /// becomes 12.5 and is shown with one decimal in the formatter's profile.
    /// </summary>
    string Millimetres(int micrometres) => formatter.Number(micrometres / 1000m, 1);

    string NudgeText(decimal millimetres) => formatter.QuantityPlain(Quantity.FromDecimal(millimetres, Millimetre));

    /// <summary>
    /// Keys are compared ordinally, and a name passed twice makes ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Args(params (string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Goes to the notifier when one is set, as a warning or as info. Without a notifier the text
    /// lands on the status line, where the warning flag has no effect.
    /// </summary>
    void Say(string text, bool warning = false)
    {
        if (services.Notifier is { } notifier)
        {
            if (warning)
            {
                notifier.Warning(text);
            }
            else
            {
                notifier.Info(text);
            }

            return;
        }

        SetStatus(text);
    }

    void SetStatus(string text)
    {
        status = text;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>
    /// The batch column is shown on every row as soon as any row has a batch choice. Only rows
    /// whose flag actually flips are raised, so removing the last batched row clears the column on
    /// all the others in a single pass.
    /// </summary>
    void OnRowsChanged()
    {
        var batched = Rows.Any(row => row.HasBatchChoice);
        foreach (var row in Rows)
        {
            if (row.BatchColumnShown == batched)
            {
                continue;
            }

            row.BatchColumnShown = batched;
            row.RaiseAll();
        }

        Notify(nameof(IsEmpty));
        Notify(nameof(HasRows));
        Notify(nameof(ShowsBatchColumn));
        Notify(nameof(ShowsWeighedControls));
    }

    // The devices on offer. The list the dialog shows is this one narrowed by the filter —
    // rebuilt then, because the grouped spot lists live in their own collections (see deviceHeaders).
    public ObservableCollection<DeviceChoiceItem> DeviceShown { get; } = [];

    public bool IsChoosingDevices => dialog == BarcodeLabelsDialog.ChooseDevices;

    public string DeviceDialogTitle => T(BarcodeLabelsPrintStringKeys.DevicesTitle);

    public string DeviceSubtitle => localiser.Text(BarcodeLabelsPrintStringKeys.DevicesSubtitle, Args(
        ("name", deviceName),
        ("count", formatter.Count(deviceRows.Count))));

    public string DeviceFilterPlaceholder => T(BarcodeLabelsPrintStringKeys.DevicesFilterPlaceholder);

    public ListSelectionText DeviceSelectionText => deviceSelectionText ??= ListSelectionText.From(localiser, formatter);

    /// <summary>
    /// Created on first use. Its count covers ticked rows across all units, including rows the
    /// filter hides.
    /// </summary>
    public IListSelection DeviceSelection => deviceSelection ??= new ListSelection(
        () => deviceRows.Count(row => row.IsTicked),
        canSelect: null,
        selectAll: SelectAllDevices,
        deselect: DeselectAllDevices);

    public string DeviceAddTickedLabel => T(BarcodeLabelsPrintStringKeys.DevicesAddTicked);

    public string DeviceAddAllLabel => localiser.Text(BarcodeLabelsPrintStringKeys.DevicesAddAll, Args(
        ("count", formatter.Count(deviceRows.Count))));

    /// <summary>
    /// An empty unit list names the device, while units that exist but are all filtered out get the
    /// no-match text instead.
    /// </summary>
    public string DeviceNoneText => deviceRows.Count == 0
        ? localiser.Text(BarcodeLabelsPrintStringKeys.DevicesNone, Args(("name", deviceName)))
        : T(BarcodeLabelsPrintStringKeys.DevicesNoMatch);

    public bool ShowsDeviceNone => DeviceShown.Count == 0;

    public bool HasDevices => deviceRows.Count > 0;

    public bool CanAddTickedDevices => deviceRows.Any(row => row.IsTicked);

    // The text the filter box shows. Changing it rebuilds the list.
    public string DeviceFilter
    {
        get => deviceFilter;
        set
        {
            // Null counts as empty. An ordinally equal value returns early, so setting the same
            // text does not rebuild the list.
            var text = value ?? string.Empty;
            if (string.Equals(deviceFilter, text, StringComparison.Ordinal))
            {
                return;
            }

            deviceFilter = text;
            RebuildDeviceShown();
        }
    }

    // Ticks what is on screen — every unit, or only the ones the filter still shows — quietly,
    // with a single notification at the end.
    void SelectAllDevices()
    {
        foreach (var row in deviceRows)
        {
            if (IsDeviceShown(row))
            {
                row.SetTickedQuietly(true);
            }
        }

        OnDeviceTickChanged();
    }

    // Clears everything, shown or not.
    void DeselectAllDevices()
    {
        foreach (var row in deviceRows)
        {
            row.SetTickedQuietly(false);
        }

        OnDeviceTickChanged();
    }

    /// <summary>
    /// The filter field is reset directly rather than through DeviceFilter, so no rebuild runs
    /// before the headers exist. Condition text is filled only for a defined enum value and price
    /// text only when a price is present. Every row reports its tick changes through
    /// OnDeviceTickChanged.
    /// </summary>
    void OpenDeviceChoice(LabelDeviceChoices choices)
    {
        deviceRows.Clear();
        deviceHeaders.Clear();
        deviceName = choices.Name;
        deviceFilter = string.Empty;
        var facts = new DeviceFactsFormatter(localiser, formatter);

        foreach (var unit in choices.Units)
        {
            deviceRows.Add(new DeviceChoiceRowViewModel(
                unit,
                unit.Condition is { } on && Enum.IsDefined(on) ? facts.ConditionName(on) : string.Empty,
                unit.Price is { } value ? formatter.Amount(value) : string.Empty,
                OnDeviceTickChanged));
        }

        // Regroup the rows that have a variant, under one header each. The header takes its units by
        // reference — a change to any of them shows on both.
        foreach (var grouped in deviceRows.Where(row => row.Choice.VariantName.Length > 0).GroupBy(row => row.Choice.VariantName, StringComparer.Ordinal))
        {
            // Each header receives the same filter predicate and tick callback as the view model,
            // and the list of its own row instances.
            deviceHeaders.Add(new DeviceChoiceHeaderViewModel(
                grouped.Key,
                grouped.ToList(),
                IsDeviceShown,
                OnDeviceTickChanged));
        }

        // The rebuild has to come after the headers are built. DeviceFilter is raised because the
        // backing field was changed without its setter.
        RebuildDeviceShown();
        SetDialog(BarcodeLabelsDialog.ChooseDevices);
        Notify(nameof(DeviceFilter));
        NotifyDeviceWords();
    }

    /// <summary>
    /// The filter is trimmed on every check, so leading or trailing spaces do not change which rows
    /// match.
    /// </summary>
    bool IsDeviceShown(DeviceChoiceRowViewModel row) => row.Matches(deviceFilter.Trim());

    /// <summary>
    /// Rows without a variant come first, in their original order. Each header then follows with
    /// only its matching units, and a header none of whose units match is left out entirely, so
    /// filtering away both units of a variant also removes its header.
    /// </summary>
    void RebuildDeviceShown()
    {
        DeviceShown.Clear();
        foreach (var row in deviceRows.Where(row => row.Choice.VariantName.Length == 0))
        {
            if (IsDeviceShown(row))
            {
                DeviceShown.Add(row);
            }
        }

        foreach (var header in deviceHeaders)
        {
            var shown = header.Units.Where(IsDeviceShown).ToArray();
            if (shown.Length == 0)
            {
                continue;
            }

            DeviceShown.Add(header);
            foreach (var row in shown)
            {
                DeviceShown.Add(row);
            }
        }

        OnDeviceTickChanged();
        Notify(nameof(ShowsDeviceNone));
        Notify(nameof(DeviceNoneText));
    }

    /// <summary>
    /// Every header refreshes its tick state because any row's tick may change a header's view of
    /// its units.
    /// </summary>
    void OnDeviceTickChanged()
    {
        foreach (var header in deviceHeaders)
        {
            header.RaiseTick();
        }

        Notify(nameof(CanAddTickedDevices));
        deviceSelection?.Changed();
    }

    void NotifyDeviceWords()
    {
        Notify(nameof(DeviceSubtitle));
        Notify(nameof(DeviceAddAllLabel));
        Notify(nameof(HasDevices));
        Notify(nameof(ShowsDeviceNone));
        Notify(nameof(DeviceNoneText));
        Notify(nameof(CanAddTickedDevices));
        deviceSelection?.Changed();
    }

    /// <summary>
    /// Collects ticked rows from all units, not only those the filter currently shows.
    /// </summary>
    public Task AddTickedDevicesAsync()
    {
        var serialUids = new List<Guid>();
        serialUids.AddRange(deviceRows.Where(row => row.IsTicked).Select(row => row.SerialUid));
        return AddDevicesAsync(serialUids);
    }

    public Task AddAllDevicesAsync()
    {
        var serialUids = new List<Guid>();
        serialUids.AddRange(deviceRows.Select(row => row.SerialUid));
        return AddDevicesAsync(serialUids);
    }

    /// <summary>
    /// The name is read before the dialog closes. The dialog closes even when there is nothing to
    /// add or no reader, and that case returns silently. The read runs on the pool. No lines gives
    /// a warning; otherwise the lines are added and selected, and the report counts lines rather
    /// than units.
    /// </summary>
    async Task AddDevicesAsync(IReadOnlyList<Guid> serialUids)
    {
        var name = deviceName;
        SetDialog(BarcodeLabelsDialog.None);
        if (serialUids.Count == 0 || services.LinesOfDevices is not { } read)
        {
            return;
        }

        var lines = await Task.Run(() => read(serialUids));
        if (lines.Count == 0)
        {
            Say(T(BarcodeLabelsPrintStringKeys.DevicesEmpty), warning: true);
            return;
        }

        AddLines(lines, select: true, LabelCopiesOrigin.Default);
        Say(localiser.Text(BarcodeLabelsPrintStringKeys.DevicesAdded, Args(
            ("count", formatter.Count(lines.Count)),
            ("name", name))));
    }

    public IProductPicking ProductSource => productSource ??= new LabelProductSource(this);

    public ProductPickScope ProductScope { get; }

    /// <summary>
    /// Completes when the latest requested edit has been painted. The settle point tests block on —
    /// they cannot wait on debounces and render calls.
    /// </summary>
    public Task Settled => refreshTask;

    public LabelPicturePlan? PreviewPlan => previewPlan;

    public LabelRunPageSummary? PageSummary => pageSummary;

    /// <summary>
    /// Without a page summary the fill is reported as starting at 1 with a count of 0.
    /// </summary>
    public int PageFillFrom => pageSummary?.Fill(pageIndex).Start ?? 1;

    public int PageFillCount => pageSummary?.Fill(pageIndex).Count ?? 0;

    public LabelPageLayout? PageLayout => plan?.Layout;

    /// <summary>The shown page of a sheet run as it prints; none on a roll.</summary>
    public Avalonia.Media.IImage? PagePicture => pagePicture;

    Avalonia.Media.IImage? pagePicture;

    /// <summary>
    /// Asks for a refresh, coalescing a burst into one — which is the whole difference between
    /// arrowing through a run and waiting for every press to finish painting.
    /// </summary>
    void ScheduleRefresh(TimeSpan? delay = null)
    {
        // Nothing is scheduled before the tab has loaded.
        if (!IsLoaded)
        {
            return;
        }

        // The previous request is cancelled and its source disposed before a new one replaces it.
        // The snapshot is taken now, on the caller's thread, so later edits cannot reach this
        // request. Each call bumps version, and refreshTask is replaced so that Settled always
        // follows the newest request.
        refreshCts?.Cancel();
        refreshCts?.Dispose();
        var cts = new CancellationTokenSource();
        refreshCts = cts;
        var snapshot = TakeSnapshot();
        refreshTask = RunRefreshAsync(snapshot, delay ?? services.PreviewDelay, ++version, cts.Token);
    }

    // The plan is computed on the pool; only the latest request applies its result. A failure
    // marks the refresh as failed rather than leaving an unobserved task.
    async Task RunRefreshAsync(Snapshot snapshot, TimeSpan delay, int mine, CancellationToken token)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, token);
            }

            var computed = await OnPoolGated(() => Compute(snapshot, token), token);
            // Both checks are needed: a request that is not cancelled but was overtaken by a newer
            // one still finds its version stale and drops its result.
            if (token.IsCancellationRequested || mine != version)
            {
                return;
            }

            Apply(computed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception) when (!token.IsCancellationRequested && mine == version)
        {
            refreshFailed = true;
            Refresh();
        }
    }

    // Runs the work on the pool, one at a time behind the gate.
    static Task<T> OnPoolGated<T>(Func<T> work, CancellationToken token) =>
        Task.Run(async () =>
        {
            await Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return work();
            }
            finally
            {
                Gate.Release();
            }
        }, token);

    Snapshot TakeSnapshot()
    {
        var output = CurrentOutput();

        // The selected index is -1 when no row is selected, and each row is mapped to its request
        // at this moment.
        return new Snapshot(
            Rows.Select(MapRequest).ToList(),
            output,
            selectedRow is null ? -1 : Rows.IndexOf(selectedRow),
            pageIndex,
            composer);
    }

    /// <summary>
    /// A roll output wins whatever the paper. Any paper other than pre-cut prints plain with the
    /// chosen cut. Only pre-cut paper carries the start label and the two nudges.
    /// </summary>
    LabelRunOutput CurrentOutput() => output switch
    {
        BarcodeLabelsOutput.Roll => LabelRunOutput.Roll(services.RollDotsPerInch()),

        _ when paper != BarcodeLabelsPaper.PreCut => LabelRunOutput.Plain(cut),

        _ => LabelRunOutput.PreCut(startLabel, NudgeMicrometres(nudgeAcross), NudgeMicrometres(nudgeDown)),
    };

    /// <summary>A row's label as the run prints it: its own copies and its SKU-as-barcode choice.</summary>
    static DesignedLabelRequest MapRequest(BarcodeLabelsPrintRow row) =>
        row.Request with { Copies = row.Copies, SkuAsBarcode = row.SkuAsBarcode };

    /// <summary>A typed nudge in millimetres as micrometres; text that is not a number nudges nothing.</summary>
    int NudgeMicrometres(string millimetres) =>
        NumericInput.TryParse(millimetres, formatter.Profile, out decimal read) ? (int)Math.Round(read * 1000m) : 0;

    /// <summary>The weight typed on a row (none without a row), packed today, with the best-before days entered.</summary>
    LabelWeighedInput WeighedInputOf(BarcodeLabelsPrintRow? row)
    {
        // A row whose weight does not parse weighs 0. The days are cast to int, which drops any
        // fraction, so "2.9" becomes 2 days.
        decimal weight = row is not null && NumericInput.TryParse(row.WeightText, formatter.Profile, out decimal kg) ? kg : 0m;
        int days = NumericInput.TryParse(bestBeforeDaysText, formatter.Profile, out decimal read) ? (int)read : 0;
        return new LabelWeighedInput(weight, Today(), days);
    }

    /// <summary>
    /// Composes the run, or one copy of the selected label for a test, and sends it: a roll to
    /// the label printer, a sheet saved as a file. A pre-cut sheet then starts at the next free label.
    /// </summary>
    async Task SendRunAsync(bool test)
    {
        // Only one run at a time, and only what the page currently offers to print.
        if (IsAnyDialogOpen || !(test ? CanTest : CanPrint))
        {
            return;
        }

        UserActor? actor = services.Actor();
        if (actor is null)
        {
            return;
        }

        // Everything the run reads is captured before awaiting, so edits during the send do not
        // change what is printed.
        LabelRunOutput target = CurrentOutput();
        // A test prints one copy of the selected row's label; a full run maps every row with its
        // own copies.
        List<DesignedLabelRequest> requests = test
            ? [MapRequest(selectedRow!) with { Copies = 1 }]
            : Rows.Select(MapRequest).ToList();
        DesignedLabelComposer compose = composer;
        string packCode = selectedPack.Stock.Code;
        // The run UID is taken from services before the dialog opens.
        Guid runUid = services.NewRunUid();

        sendCts?.Dispose();
        CancellationTokenSource source = new CancellationTokenSource();
        sendCts = source;
        // These fields record what kind of send the dialog is reporting, and they are cleared
        // before the Sending dialog shows.
        sendingSheet = IsSheet;
        sheetTestSheet = false;
        lastWasTest = test;
        dialogLead = T(IsSheet ? BarcodeLabelsSheetStringKeys.Saving : BarcodeLabelsPrintStringKeys.Sending);
        dialogText = string.Empty;
        dialogNext = string.Empty;
        SetDialog(BarcodeLabelsDialog.Sending);

        try
        {
            // Composition waits on the same gate as preview computation, and it is checked for
            // cancellation again before sending.
            LabelRunComposition run = await OnPoolGated(() => compose.Compose(runUid, requests, target), source.Token);
            source.Token.ThrowIfCancellationRequested();

            LabelRunSent? sent = await services.Sender.SendAsync(actor, run, source.Token);
            // A missing result or any verdict other than Queued is shown as not sent.
            if (sent is null || sent.Verdict != LabelRunVerdict.Queued)
            {
                ShowNotSent(T(BarcodeLabelsPrintStringKeys.NotSentText));
                return;
            }

            // The sender has stored the next free label of a pre-cut sheet; the page shows it too.
            if (sent.NextStartLabel is int next && IsPreCut)
            {
                startLabel = next;
                RememberStartLabelHere(packCode, next);
                Notify(nameof(StartLabel));
                dialogNext = T(BarcodeLabelsPrintStringKeys.NextSheet);
            }

            // A sheet that came back with a file name goes to the saved dialog; anything else
            // shows the Sent dialog.
            if (IsSheet && sent.FileName.Length > 0)
            {
                await ShowSheetSavedAsync(sent, false, source.Token);
                return;
            }

            dialogLead = T(BarcodeLabelsPrintStringKeys.Sent);
            dialogText = T(BarcodeLabelsPrintStringKeys.SentText);
            SetDialog(BarcodeLabelsDialog.Sent);
        }
        catch (OperationCanceledException)
        {
            // A cancelled send closes the dialog without any message.
            SetDialog(BarcodeLabelsDialog.None);
        }
        catch (Exception)
        {
            ShowNotSent(T(BarcodeLabelsPrintStringKeys.NotSentText));
        }
        finally
        {
            // Runs on every path, including the early returns inside the try, so the texts and
            // preview always follow a send.
            UpdateTexts();
            ScheduleRefresh();
        }
    }

    /// <summary>
    /// Static and fed only by the snapshot, so it never touches view-model state while it runs on
    /// the pool.
    /// </summary>
    static Computed Compute(Snapshot snapshot, CancellationToken token)
    {
        var composer = snapshot.Composer;
        var planned = composer.Plan(snapshot.Requests, snapshot.Output);
        token.ThrowIfCancellationRequested();

        LabelPicturePlan? one = null;
        // A single-label plan is made only when the selected index is within the planned rows and
        // that row fits.
        if (snapshot.SelectedIndex >= 0 &&
            snapshot.SelectedIndex < planned.Rows.Count &&
            planned.Rows[snapshot.SelectedIndex].Fits)
        {
            one = composer.PlanOne(snapshot.Requests[snapshot.SelectedIndex], snapshot.Output);
        }

        // Keeps the page within the planned sheets: with 3 sheets, index 5 becomes 2, and with 0
        // sheets it becomes 0.
        var page = Math.Clamp(snapshot.PageIndex, 0, Math.Max(0, planned.Pages.Sheets - 1));
        // A sheet's preview is the page as it prints, labels and all.
        var picture = snapshot.Output.IsSheet ? composer.RenderPage(snapshot.Requests, snapshot.Output, page) : null;
        return new Computed(planned, snapshot.Requests, one, page, picture);
    }

    void Apply(Computed computed)
    {
        plan = computed.Plan;
        planRequests = computed.Requests;
        sizeGaps = CountSizeGaps(computed.Plan, computed.Requests);
        previewPlan = computed.One;
        pagePicture = computed.Page is { } shown ? MonochromeBitmapImage.Draw(shown) : null;
        // A page summary exists only when the plan has a layout, has no refusal, and has at least
        // one label in the run.
        pageSummary = computed.Plan.Layout is not null && computed.Plan.Refusal is null && computed.Plan.LabelsInRun > 0
            ? LabelRunPageSummary.Of(computed.Plan.Layout, computed.Plan.LabelsInRun)
            : null;
        pageIndex = computed.PageIndex;
        refreshFailed = false;

        if (selectedRow is not null)
        {
            // When no row is selected, previewMicrometres keeps its earlier value.
            var index = Rows.IndexOf(selectedRow);
            previewMicrometres = index >= 0 && index < planRequests.Count
                ? (planRequests[index].Design.WidthMicrometres, planRequests[index].Design.HeightMicrometres)
                : (0, 0);
        }

        // This guards a Compute that answered for a run whose shape has since changed.
        if (computed.Plan.Rows.Count == Rows.Count)
        {
            for (var at = 0; at < Rows.Count; at++)
            {
                ApplyRow(Rows[at], computed.Plan.Rows[at], computed.Requests[at]);
            }
        }

        if (selectedRow is not null)
        {
            // Keeps the copy being viewed between 1 and the row's copies, with at least 1:
            // copyIndex 5 on a 3-copy row becomes 3, and a 0-copy row gives 1.
            copyIndex = Math.Clamp(copyIndex, 1, Math.Max(1, selectedRow.Copies));
        }

        BuildPlainCards(computed.Plan);
        Refresh();
    }

    /// <summary>
    /// Counts the copies of fitting rows whose design asks for data the subject lacks: a SizeCode
    /// design with an empty size code adds to sku, and a SizeWords design with an empty size name
    /// adds to weighed. Two rows, A at 3 copies with no code and B at 2 copies with no name, give
    /// sku 3 and weighed 2. The name comes from the first gap's attribute. If the plan and the
    /// requests differ in length, the result is default.
    /// </summary>
    static SizeGaps CountSizeGaps(LabelRunPlan computed, IReadOnlyList<DesignedLabelRequest> requests)
    {
        if (computed.Rows.Count != requests.Count)
        {
            return default;
        }

        var sku = 0;
        var weighed = 0;
        var name = string.Empty;
        for (var at = 0; at < requests.Count; at++)
        {
            var row = computed.Rows[at];
            var subject = requests[at].Subject;
            if (!row.Fits || row.Copies <= 0 || requests[at].Design.Design is not { } design)
            {
                continue;
            }

            if (design.Format == LabelFormat.SizeCode && subject.SizeCode.Length == 0)
            {
                sku += row.Copies;
            }
            else if (design.Format == LabelFormat.SizeWords && subject.SizeName.Length == 0)
            {
                weighed += row.Copies;
            }
            else
            {
                continue;
            }

            if (name.Length == 0)
            {
                name = subject.SizeAttributeName;
            }
        }

        return new SizeGaps(sku, weighed, name);
    }

    /// <summary>
    /// The SKU fix applies only when the subject has no level and the plan rejected it because no
    /// barcode fits. A design fix is offered unless the row is held back because a level or weighed
    /// input is unavailable, and it is also offered when nothing holds the row back. Only rows that
    /// do not fit get a warning.
    /// </summary>
    void ApplyRow(BarcodeLabelsPrintRow row, LabelRunPlanRow planned, DesignedLabelRequest request)
    {
        row.Fits = planned.Fits;
        row.SkuFixApplies = request.Subject.Level is null
            && planned.Unsuitable is { Reason: LabelUnsuitableReason.NoBarcodeFits };

        row.OffersDesignFix = planned.Held is not (LabelHeldBackReason.LevelUnavailable or LabelHeldBackReason.WeighedUnavailable);
        row.Warning = planned.Fits ? string.Empty : WordHeldBack(planned, request);

        var sku = request.Subject.Product.Sku;
        // The SKU note has three outcomes: empty when the row fits or the fix does not apply, the
        // plan's fit or too-long text with the millimetres needed, or a no-SKU note when the
        // product has no SKU. Use-SKU is offered only when the fix fits.
        if (planned.Fits || !row.SkuFixApplies)
        {
            row.SkuNote = string.Empty;
            row.CanUseSku = false;
        }
        else if (planned.SkuFix is { } fix)
        {
            row.SkuNote = fix.Fits
                ? localiser.Text(BarcodeLabelsPrintStringKeys.HoldSkuFits, Args(("sku", fix.Sku), ("needed", Millimetres(fix.RequiredMicrometres))))
                : localiser.Text(BarcodeLabelsPrintStringKeys.HoldSkuTooLong, Args(("sku", fix.Sku), ("needed", Millimetres(fix.RequiredMicrometres))));
            row.CanUseSku = fix.Fits;
        }
        else
        {
            row.SkuNote = sku.Length == 0 ? localiser.Text(BarcodeLabelsPrintStringKeys.HoldNoSku) : string.Empty;
            row.CanUseSku = false;
        }

        row.RaiseAll();
    }
}
