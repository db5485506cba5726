using System.Collections.ObjectModel;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// The recorded imports tab: the runs that added products, a page at a time, and the panel of the
/// one chosen — what it made, the first products' names, and showing, fixing or labelling them.
/// </summary>
[EditionFeature(Feature.InterchangeLibrary)]
public sealed class ImportHistoryViewModel : LocalisedViewModel
{
    /// <summary>How many records a page shows.</summary>
    public const int PageSize = 25;

    /// <summary>How many product names the panel lists before "and more".</summary>
    public const int FirstProductsShown = 10;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly ImportHistoryServices services;
    private Dictionary<string, string> words = new(StringComparer.Ordinal);
    private IReadOnlyList<ImportRecordSummary> records = [];
    private int total;
    private int pageIndex;
    private bool loaded;
    private bool loading;
    private bool failed;
    private int generation;
    private ImportHistoryRow? selected;
    private ImportRecordDetail? detail;
    private IReadOnlyList<string> firstProducts = [];
    private bool warming;

    /// <summary>Builds the tab; nothing is read until <see cref="OpenAsync"/>.</summary>
    public ImportHistoryViewModel(ILocaliser localiser, IValueFormatter formatter, ImportHistoryServices services)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        this.localiser = localiser;
        this.formatter = formatter;
        this.services = services;
        Text = new ImportHistoryText(localiser);
        TableChrome = TableChromeText.From(localiser, formatter);
        Resolve();
    }

    /// <summary>Whether an import is running on this screen; while it is, the tab does not re-read the records.</summary>
    public Func<bool>? ImportIsRunning { get; init; }

    /// <summary>The tab's loose words by name, such as "tabs_name".</summary>
    public IReadOnlyDictionary<string, string> Words => words;

    /// <summary>The tab's fixed words.</summary>
    public ImportHistoryText Text { get; private set; }

    /// <summary>The table's chrome words.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The records on the page shown.</summary>
    public ObservableCollection<ImportHistoryRow> Rows { get; } = [];

    /// <summary>How many records there are; empty until the first read settles.</summary>
    public string TotalText => loaded && !failed ? formatter.Count(total) : string.Empty;

    /// <summary>How many records there are.</summary>
    public int TotalRows => total;

    /// <summary>How many pages the records fill, never fewer than one.</summary>
    public int PageCount => Math.Max(1, (total + PageSize - 1) / PageSize);

    /// <summary>The page shown, from zero; setting it reads that page.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            int clamped = Math.Clamp(value, 0, PageCount - 1);
            if (clamped == pageIndex)
            {
                return;
            }

            pageIndex = clamped;
            Notify(nameof(PageIndex));
            _ = ReadPageAsync();
        }
    }

    /// <summary>Whether there are records to list.</summary>
    public bool HasHistory => loaded && !failed && total > 0;

    /// <summary>What stands in place of the table: loading, a failed read, or nothing imported yet.</summary>
    public string StateMessage =>
        loading && !loaded ? localiser.Text(ImportHistoryStringKeys.Loading)
        : failed ? localiser.Text(services.ThisTerminalOriginates() ? ImportHistoryStringKeys.Failed : ImportHistoryStringKeys.ClientNote)
        : loaded && total == 0 ? Text.HistoryEmpty
        : string.Empty;

    /// <summary>Whether <see cref="StateMessage"/> says anything.</summary>
    public bool HasStateMessage => StateMessage.Length > 0;

    /// <summary>The record the panel shows; choosing one reads its first products.</summary>
    public ImportHistoryRow? Selected
    {
        get => selected;
        set
        {
            if (Equals(selected, value))
            {
                return;
            }

            selected = value;
            detail = null;
            firstProducts = [];
            Notify(string.Empty);
            if (value is not null)
            {
                _ = ReadDetailAsync(value);
            }
        }
    }

    /// <summary>Whether a record is chosen.</summary>
    public bool HasSelection => selected is not null;

    /// <summary>The chosen record's number.</summary>
    public string SelectedTitle => selected?.Number ?? string.Empty;

    /// <summary>What kind of run the chosen record was.</summary>
    public string SelectedSubtitle => selected?.Kind ?? string.Empty;

    /// <summary>When, and by whom, the chosen record ran.</summary>
    public string SelectedWhen => selected?.WhenWho ?? string.Empty;

    /// <summary>The file or source the chosen record read.</summary>
    public string SelectedSource => selected?.File ?? string.Empty;

    /// <summary>How many products the chosen record added.</summary>
    public string SelectedAdded => selected?.Added ?? string.Empty;

    /// <summary>How many rows the chosen record sent to the library.</summary>
    public string SelectedLibrary => selected?.Library ?? string.Empty;

    /// <summary>How many rows the chosen record skipped.</summary>
    public string SelectedSkipped => selected?.Skipped ?? string.Empty;

    /// <summary>Whether the chosen run stopped before it finished.</summary>
    public bool WasStopped => selected?.Stopped ?? false;

    /// <summary>What the panel says of a run that stopped.</summary>
    public string StoppedMessage => WasStopped ? localiser.Text(ImportHistoryStringKeys.PanelStopped) : string.Empty;

    /// <summary>Whether stock adjustments are linked to the chosen record.</summary>
    public bool HasAdjustment => selected?.Summary.Adjustments.Count > 0;

    /// <summary>The linked adjustments, by number.</summary>
    public string AdjustmentSummary => HasAdjustment
        ? localiser.Text(ImportHistoryStringKeys.PanelAdjustmentText,
            new Dictionary<string, string> { ["numbers"] = string.Join(", ", selected!.Summary.Adjustments.Select(each => each.Number)) })
        : Text.AdjustmentSuffix;

    /// <summary>The names of the first products the chosen record made that are still there.</summary>
    public IReadOnlyList<string> FirstProducts => firstProducts;

    /// <summary>Whether the record made more products than are named.</summary>
    public bool HasMoreProducts => detail is { } read && read.ProductCount > firstProducts.Count && firstProducts.Count > 0;

    /// <summary>How many more products there are than are named.</summary>
    public string MoreProductsText => HasMoreProducts
        ? localiser.Text(ImportHistoryStringKeys.PanelAndMore,
            new Dictionary<string, string> { ["count"] = formatter.Count(detail!.ProductCount - firstProducts.Count) })
        : string.Empty;

    /// <summary>Whether the record made no products at all.</summary>
    public bool HasNoProducts => detail is { ProductCount: 0 };

    /// <summary>What the panel says of a record that made no products.</summary>
    public string NoProductsText => localiser.Text(ImportHistoryStringKeys.PanelNoProducts);

    /// <summary>Whether the record made products but none of them is left.</summary>
    public bool ProductsGone => detail is { ProductCount: > 0 } && firstProducts.Count == 0;

    /// <summary>The hint under the panel's buttons.</summary>
    public string ShowProductsHint => CanShowProducts ? localiser.Text(ImportHistoryStringKeys.PanelHint) : Text.MainOnlyNote;

    /// <summary>Whether the chosen record's products can be shown on the products page.</summary>
    public bool CanShowProducts => detail is { ProductCount: > 0 } && !ProductsGone && services.ThisTerminalOriginates();

    /// <summary>Whether the chosen record's products can be opened in bulk edit.</summary>
    public bool CanEditInBulk => CanShowProducts && services.Actions.EditInBulk is not null;

    /// <summary>Whether the chosen record's products can be sent for labels.</summary>
    public bool CanPrintLabels => CanShowProducts && services.Actions.PrintLabels is not null;

    /// <summary>Reads the first page the first time the tab opens; later opens keep what is shown.</summary>
    public Task OpenAsync() => loaded || loading ? Task.CompletedTask : ReadPageAsync();

    /// <summary>Reads the page shown again, as when the tab is shown after another screen changed the records.</summary>
    public void Resume()
    {
        if (loaded && ImportIsRunning?.Invoke() != true)
        {
            _ = ReadPageAsync();
        }
    }

    /// <summary>Starts laying the tab out unseen, ahead of its first showing; false while one such episode is already under way.</summary>
    public bool BeginWarm()
    {
        if (warming)
        {
            return false;
        }

        warming = true;
        return true;
    }

    /// <summary>Ends the episode <see cref="BeginWarm"/> started.</summary>
    public void EndWarm() => warming = false;

    /// <summary>Lets go of the chosen record and any read in flight, as when the screen is left.</summary>
    public void Release()
    {
        generation++;
        loading = false;
        selected = null;
        detail = null;
        firstProducts = [];
        Notify(string.Empty);
    }

    /// <summary>Opens the products page on the chosen record's products; false when it could not.</summary>
    public bool ShowProducts() => CanShowProducts && services.Actions.ShowProducts(selected!.Uid);

    /// <summary>Opens bulk edit on the chosen record; false when it could not.</summary>
    public bool EditInBulk() => CanEditInBulk && services.Actions.EditInBulk!(selected!.Uid);

    /// <summary>Sends the chosen record's products for labels; false when nothing was sent.</summary>
    public Task<bool> PrintLabelsAsync(CancellationToken cancellationToken = default) =>
        CanPrintLabels ? services.Actions.PrintLabels!(selected!.Uid, cancellationToken) : Task.FromResult(false);

    /// <inheritdoc />
    protected override void Resolve()
    {
        words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tabs_name"] = localiser.Text(ImportHistoryStringKeys.TabsName),
            ["tab_new"] = localiser.Text(ImportHistoryStringKeys.TabNew),
            ["tab_history"] = localiser.Text(ImportHistoryStringKeys.TabHistory),
        };
        // Text and the chrome are built before the first Resolve by the constructor.
        if (Text is not null)
        {
            Text = new ImportHistoryText(localiser);
            TableChrome = TableChromeText.From(localiser, formatter);
            FillRows();
        }
    }

    private async Task ReadPageAsync()
    {
        int mine = ++generation;
        loading = true;
        Notify(nameof(StateMessage));
        Notify(nameof(HasStateMessage));
        ImportRecordsPage? page;
        try
        {
            page = await services.ListRecords(pageIndex * PageSize, PageSize, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            page = null;
        }

        // A later read, or a release, owns the screen now.
        if (mine != generation)
        {
            return;
        }

        loading = false;
        loaded = true;
        failed = page is null;
        records = page?.Records ?? [];
        total = page?.Total ?? 0;
        FillRows();
        // The chosen record stays chosen when it is still on the page.
        if (selected is { } chosen && Rows.FirstOrDefault(row => row.Uid == chosen.Uid) is { } again)
        {
            selected = again;
        }
        else
        {
            selected = null;
            detail = null;
            firstProducts = [];
        }

        Notify(string.Empty);
    }

    private async Task ReadDetailAsync(ImportHistoryRow row)
    {
        int mine = generation;
        ImportRecordDetail? read;
        try
        {
            read = await services.ReadFirst(row.Uid, FirstProductsShown, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            read = null;
        }

        if (mine != generation || !ReferenceEquals(selected, row))
        {
            return;
        }

        detail = read;
        firstProducts = read is null ? [] : services.FirstNames(read.ProductUids);
        Notify(string.Empty);
    }

    private void FillRows()
    {
        Rows.Clear();
        foreach (ImportRecordSummary record in records)
        {
            Rows.Add(RowOf(record));
        }
    }

    private ImportHistoryRow RowOf(ImportRecordSummary record)
    {
        string when = localiser.Text(ImportHistoryStringKeys.RowWhen, new Dictionary<string, string>
        {
            ["when"] = formatter.DateAndTime(record.At),
            ["who"] = services.NameOf(record.MadeBy),
        });
        string kind = localiser.Text(record.Kind switch
        {
            ImportRecordKind.AddFromLibrary => ImportHistoryStringKeys.KindAddFromLibrary,
            ImportRecordKind.AddAll => ImportHistoryStringKeys.KindAddAll,
            _ => ImportHistoryStringKeys.KindOwnFile,
        });
        string adjustment = record.Adjustments.Count > 0
            ? string.Join(", ", record.Adjustments.Select(each => each.Number))
            : localiser.Text(ImportHistoryStringKeys.NoStock);
        // A run still marked running never finished: it stopped part-way.
        bool stopped = record.State == ImportRecordState.Running;
        return new ImportHistoryRow(
            record.Uid,
            record.Number,
            when,
            record.SourceLabel,
            kind,
            formatter.Count(record.Added),
            formatter.Count(record.ToLibrary),
            formatter.Count(record.Skipped),
            adjustment,
            stopped,
            stopped ? localiser.Text(ImportHistoryStringKeys.RowStopped) : string.Empty,
            record);
    }
}
