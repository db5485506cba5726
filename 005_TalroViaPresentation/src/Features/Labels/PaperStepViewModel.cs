using System.Collections.ObjectModel;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The paper step's three rows, and their selection.
///
/// ONE selection: picking a sheet clears the roll, and the other way round — there is
/// exactly one paper to print on. Three lists, not one grouped one.
/// </summary>
[EditionFeature(Feature.CustomLabels)]
public sealed class PaperStepViewModel : LocalisedViewModel
{
    private readonly DesignsWords words;
    private PaperTileViewModel? selectedRoll;
    private PaperTileViewModel? selectedYours;
    private PaperTileViewModel? selectedSheet;

    /// <summary>
    /// Creates the page.
    /// </summary>
    public PaperStepViewModel(DesignsWords words)
    {
        ArgumentNullException.ThrowIfNull(words);

        this.words = words;
        Rolls = [];
        Yours = [];
        Sheets = [];

        // Resolve has nothing to do here; the call only follows the base class's pattern.
        Resolve();
    }

    /// <summary>Raised when the selection changes — by a click or from outside.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>The continuous stocks — width × length, no sheet to lay out.</summary>
    public ObservableCollection<PaperTileViewModel> Rolls { get; }

    /// <summary>The stocks the user has saved.</summary>
    public ObservableCollection<PaperTileViewModel> Yours { get; }

    /// <summary>The ready-made pages.</summary>
    public ObservableCollection<PaperTileViewModel> Sheets { get; }

    /// <summary>Whether anything is saved — the group isn't drawn when it isn't.</summary>
    public bool HasYours => Yours.Count > 0;

    /// <summary>The roll tile in the Roll group — never together with a custom one.</summary>
    public PaperTileViewModel? SelectedRoll
    {
        get => selectedRoll;
        // Every setter goes through Choose, which clears the other two groups, so a click leaves
        // one selection.
        set => Choose(value, roll: true, yours: false, sheet: false);
    }

    /// <summary>The tile in the Your labels group.</summary>
    public PaperTileViewModel? SelectedYours
    {
        get => selectedYours;
        set => Choose(value, roll: false, yours: true, sheet: false);
    }

    /// <summary>The tile in the Sheets group.</summary>
    public PaperTileViewModel? SelectedSheet
    {
        get => selectedSheet;
        set => Choose(value, roll: false, yours: false, sheet: true);
    }

    /// <summary>The chosen stock, from whichever group it is in.</summary>
    public LabelStock? SelectedStock
        => (selectedRoll ?? selectedYours ?? selectedSheet)?.Stock;

    // — Static texts.

    /// <summary>The Roll group's heading.</summary>
    public string RollsHeading =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperRolls);

    /// <summary>The Roll group's hint.</summary>
    public string RollsHint =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperRollsHint);

    /// <summary>The Your labels group's heading.</summary>
    public string YoursHeading =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperYours);

    /// <summary>The Your labels group's hint.</summary>
    public string YoursHint =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperYoursHint);

    /// <summary>The note about continuous stocks.</summary>
    public string ContinuousNote =>
        words.Text(BarcodeLabelsWrapUpStringKeys.PaperContinuousNote);

    /// <summary>The Sheets group's heading.</summary>
    public string SheetsHeading =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperSheets);

    /// <summary>The Sheets group's hint.</summary>
    public string SheetsHint =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperSheetsHint);

    /// <summary>The last tile of Your labels.</summary>
    public string AddText =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperAdd);

    /// <summary>The last button — the catalogue isn't the whole of what will go on a label.</summary>
    public string NotListedText =>
        words.Text(BarcodeLabelsDesignsStringKeys.PaperNotListed);

    /// <summary>The one line that tells the user — and a screen reader — what will be printed.</summary>
    public string SelectedLine
    {
        get
        {
            var stock = SelectedStock;
            return stock is null
                ? string.Empty
                : words.Text(BarcodeLabelsDesignsStringKeys.PaperSelected,
                    ("name", words.StockName(stock)), ("size", words.SizeMm(stock)));
        }
    }

    /// <summary>Whether anything is selected.</summary>
    public bool HasSelection => SelectedStock is not null;

    /// <summary>
    /// Fills the three groups and selects `keepCode` if any of them has it.
    /// </summary>
    public void Load(IReadOnlyList<StoredLabelStock> customStocks, string keepCode)
    {
        ArgumentNullException.ThrowIfNull(customStocks);

        Rolls.Clear();
        Yours.Clear();
        Sheets.Clear();

        foreach (var roll in LabelStocks.Rolls)
        {
            Rolls.Add(new PaperTileViewModel(words, roll));
        }

        // Inactive saved stocks are left out. The rest are sorted by name, ignoring case, under
        // the current culture.
        foreach (var custom in customStocks
            .Where(each => each.IsActive)
            .OrderBy(each => each.Stock.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Yours.Add(new PaperTileViewModel(words, custom.Stock));
        }

        foreach (var sheet in LabelStocks.Packs)
        {
            Sheets.Add(new PaperTileViewModel(words, sheet));
        }

        // Select runs after the lists are refilled, so the lookup finds the new tiles rather than
        // the cleared ones.
        Select(keepCode);
        // HasYours is computed, and refilling Yours raises no change for it, so it is notified by
        // hand.
        Notify(nameof(HasYours));
    }

    /// <summary>
    /// Selects the stock with this code — and clears the rest. A code that isn't in any
    /// group selects nothing.
    /// </summary>
    public void Select(string code)
    {
        // A null code is accepted and compared like any other value.
        var wanted = code ?? string.Empty;

        // Each group is searched on its own. A code found in more than one group selects a tile in
        // each, and SelectedStock then prefers roll, then saved, then sheet.
        selectedRoll = Rolls.FirstOrDefault(tile => tile.Stock.Code == wanted);
        selectedYours = Yours.FirstOrDefault(tile => tile.Stock.Code == wanted);
        selectedSheet = Sheets.FirstOrDefault(tile => tile.Stock.Code == wanted);
        NotifyAll();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // The texts come from `DesignsWords`; there is nothing of this page's own to resolve.
    }

    private void Choose(PaperTileViewModel? value, bool roll, bool yours, bool sheet)
    {
        // A null from a setter never clears the selection; only Select can leave nothing chosen.
        if (value is null)
        {
            // Avalonia resets a `ListBox` whose selected item disappears — keeping the old
            // selection is the behaviour this page wants.
            return;
        }

        selectedRoll = roll ? value : null;
        selectedYours = yours ? value : null;
        selectedSheet = sheet ? value : null;

        NotifyAll();
    }

    private void NotifyAll()
    {
        Notify(nameof(SelectedRoll));
        Notify(nameof(SelectedYours));
        Notify(nameof(SelectedSheet));
        Notify(nameof(SelectedStock));
        Notify(nameof(SelectedLine));
        Notify(nameof(HasSelection));

        // SelectionChanged fires after the property notifications, so handlers read the new state.
        // It fires on every Choose and Select, even when the tile is unchanged.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// One tile — a stock, the words under it, and the little diagram drawn to scale.
/// </summary>
[EditionFeature(Feature.CustomLabels)]
public sealed class PaperTileViewModel
{
    /// <summary>
    /// The outline drawing's bounding box width. Every tile scales to that same box, so a
    /// narrow label beside a wide one keeps its own width rather than being blown up to fill it.
    /// </summary>
    private const double OutlineBoxWidth = 60;

    /// <summary>The outline drawing's height cap — see <see cref="OutlineBoxWidth"/>.</summary>
    private const double OutlineBoxHeight = 40;

    private readonly DesignsWords words;

    /// <summary>
    /// Creates a tile.
    /// </summary>
    public PaperTileViewModel(DesignsWords words, LabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(stock);

        this.words = words;
        Stock = stock;

        // The drawing's size: the stock's own aspect, fitted inside the outline box.
        var fit = Math.Min(
            OutlineBoxWidth / stock.WidthMicrometres,
            OutlineBoxHeight / stock.HeightMicrometres);

        OutlineWidth = Math.Round(stock.WidthMicrometres * fit);
        OutlineHeight = Math.Round(stock.HeightMicrometres * fit);

        // The cells, by row-major position.
        Cells = stock.Pack is { } pack
            ? [.. Enumerable.Range(0, pack.PerSheet)]
            : [];
    }

    /// <summary>The stock this tile is.</summary>
    public LabelStock Stock { get; }

    /// <summary>Whether this tile is a ready-made page.</summary>
    public bool IsPack => Stock.IsPack;

    /// <summary>Whether this tile is a stock the user saved.</summary>
    public bool IsCustom => Stock.Kind == LabelStockKind.Custom;

    /// <summary>The size as a reader would say it.</summary>
    public string Title => words.Size(Stock.WidthMicrometres, Stock.HeightMicrometres);

    /// <summary>`mm` — the unit the millimetre number reads in.</summary>
    public string UnitWord => words.Text(BarcodeLabelsDesignsStringKeys.Millimetres);

    /// <summary>
    /// What the stock is for — a saved stock's own name.
    /// </summary>
    public string Use => Stock.Kind == LabelStockKind.Custom
        ? Stock.Name
        : words.StockUse(Stock);

    /// <summary>`6 per sheet` — empty on a roll.</summary>
    public string PerSheet => Stock.Pack is { } pack
        ? words.Plural(BarcodeLabelsDesignsStringKeys.PaperPerSheet, pack.PerSheet)
        : string.Empty;

    /// <summary>The whole page's size — sheets only.</summary>
    public string SheetSize => words.Size(Stock.WidthMicrometres, Stock.HeightMicrometres);

    /// <summary>The family's own numbering.</summary>
    public string Avery => Stock.Pack is { } pack
        ? words.Text(BarcodeLabelsDesignsStringKeys.PaperAvery, ("code", pack.AveryCode))
        : string.Empty;

    /// <summary>
    /// Everything the tile says, for a screen reader.
    /// </summary>
    public string AccessibleName
        => IsPack
            ? DesignsWords.Join([PerSheet, SheetSize, Avery])
            : DesignsWords.Join([words.SizeMm(Stock), Use]);

    /// <summary>
    /// The words naming a saved tile — and empty on any other tile, which has no name.
    /// </summary>
    public string ArchiveName => IsCustom
        ? words.Text(BarcodeLabelsDesignsStringKeys.PaperArchiveSize, ("name", Stock.Name))
        : string.Empty;

    /// <summary>The drawing's width, in dips.</summary>
    public double OutlineWidth { get; }

    /// <summary>The drawing's height, in dips.</summary>
    public double OutlineHeight { get; }

    /// <summary>The cells' row-major positions — empty on a roll.</summary>
    public IReadOnlyList<int> Cells { get; }

    /// <summary>Columns across — what the drawing's grid wraps into.</summary>
    public int Columns => Stock.Pack?.Columns ?? 1;

    /// <summary>Rows down.</summary>
    public int Rows => Stock.Pack?.Rows ?? 1;
}
