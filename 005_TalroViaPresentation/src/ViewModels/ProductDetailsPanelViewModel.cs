using System.Collections.Concurrent;

using Avalonia.Media.Imaging;

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The detail panel: everything about one product, read on demand.</summary>
/// <remarks>
/// It is a side panel that sits beside the catalogue. Once a selection settles, the panel checks the
/// operator may see it, reads the product and draws. Sections the product has nothing for are not shown.
/// </remarks>
public sealed class ProductDetailsPanelViewModel : LocalisedViewModel
{
    /// <summary>How many rows each list asks the read for.</summary>
    public const int ListedRows = 8;

    private readonly ViewProductDetailsOperation operation;
    private readonly Func<UserActor?> actor;
    private readonly Func<IReadOnlyList<Guid>, IReadOnlyDictionary<Guid, Bitmap>> pictures;

    private ProductDetails? details;
    private Bitmap? picture;
    private Guid? shownUid;
    private Guid? requestedUid;
    private Guid? requestedPreferred;
    private int version;
    private CancellationTokenSource? pending;
    private PanelState state = PanelState.Empty;

    /// <summary>Creates the panel.</summary>
    /// <param name="localiser">The service's localiser.</param>
    /// <param name="formatter">The one formatter.</param>
    /// <param name="operation">The read.</param>
    /// <param name="actor">Who is signed in.</param>
    /// <param name="pictures">Reads a product's picture, asked for one product at a time.</param>
    public ProductDetailsPanelViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewProductDetailsOperation operation,
        Func<UserActor?> actor,
        Func<IReadOnlyList<Guid>, IReadOnlyDictionary<Guid, Bitmap>> pictures)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(pictures);

        Localiser = localiser;
        Formatter = formatter;
        this.operation = operation;
        this.actor = actor;
        this.pictures = pictures;

        Resolve();
    }

    /// <summary>Raised when the operator picks another option's box.</summary>
    public event EventHandler<Guid>? OptionChosen;

    /// <summary>Raised when the operator opens the shown product in the full screen.</summary>
    public event EventHandler<Guid>? OpenRequested;

    /// <summary>The service's localiser.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The one formatter behind every amount and date the tabs show.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>How long a selection must settle before the panel reads and draws - the soak, normally 120 ms.</summary>
    /// <remarks>
    /// Cursoring never reads: an arrow key only announces the row, and the panel follows only when it settles.
    /// An operator paging down a catalogue of several hundred passes many rows; the picture, the tabs and the
    /// read are for the row they stop on, not for every row on the way.
    /// </remarks>
    public TimeSpan SelectionDelay { get; set; } = TimeSpan.FromMilliseconds(120);

    /// <summary>The product the panel shows now, or null when it shows nothing or a notice.</summary>
    /// <remarks>
    /// Exposed so the screen tells this apart from "nothing is selected" while a soak is still in flight: the
    /// screen remembers the uid it asked for before the read has drawn anything.
    /// </remarks>
    public Guid? ShownProductUid => shownUid;

    /// <summary>How many times the panel has drawn, including the first.</summary>
    public int DrawnCount { get; private set; }

    /// <summary>What the panel is showing now, or null when it shows nothing, a notice, or is still reading.</summary>
    /// <remarks>The screen reads this to grow or shrink its table without reading the product again.</remarks>
    public ProductDetails? Current => details;

    /// <summary>True until something is selected.</summary>
    public bool IsEmpty => state == PanelState.Empty;

    /// <summary>True when the product's details are shown.</summary>
    public bool IsShowing => state == PanelState.Showing;

    /// <summary>True when the operator may not see the panel.</summary>
    public bool IsRefused => state == PanelState.Refused;

    /// <summary>True when the product is no longer there - archived since the list was drawn.</summary>
    public bool IsMissing => state == PanelState.Missing;

    /// <summary>True when there is no product to show, whatever the reason.</summary>
    public bool HasNotice => state != PanelState.Showing;

    /// <summary>What the panel says when it has no product to show.</summary>
    public string Notice { get; private set; } = string.Empty;

    /// <summary>The panel's own title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>Hides the panel, the caption.</summary>
    public string HideLabel { get; private set; } = string.Empty;

    /// <summary>The key that hides the panel.</summary>
    public string HideKey { get; set; } = string.Empty;

    /// <summary>"Open product", the caption that opens the product in the full screen.</summary>
    public string OpenLabel { get; private set; } = string.Empty;

    /// <summary>The key that opens the product in the full screen.</summary>
    public string OpenKey { get; private set; } = string.Empty;

    /// <summary>The hint on opening the product in the full screen.</summary>
    public string OpenHint { get; private set; } = string.Empty;

    // ---- One label for every tab ---------------------------------------------------

    /// <summary>"Stock by place", shared by Summary's place strip and the Stock tab.</summary>
    public string StockByPlaceLabel { get; private set; } = string.Empty;

    /// <summary>"Options", shared by the grid caption and the Basic tab row.</summary>
    public string OptionsLabel { get; private set; } = string.Empty;

    /// <summary>The grid caption's note: the stock is counted for each option.</summary>
    public string OptionsNote { get; private set; } = string.Empty;

    /// <summary>"Barcodes", the barcodes caption.</summary>
    public string BarcodesLabel { get; private set; } = string.Empty;

    /// <summary>"Supplier", the supplier caption.</summary>
    public string SupplierLabel { get; private set; } = string.Empty;

    /// <summary>"Generic name", the medicine row caption.</summary>
    public string GenericNameLabel { get; private set; } = string.Empty;

    /// <summary>"Salt composition", the medicine row caption.</summary>
    public string SaltLabel { get; private set; } = string.Empty;

    /// <summary>"Strength · Form", the medicine row caption.</summary>
    public string StrengthFormLabel { get; private set; } = string.Empty;

    /// <summary>"Storage", the medicine row caption.</summary>
    public string StorageLabel { get; private set; } = string.Empty;

    /// <summary>"Packs", the packs caption.</summary>
    public string PacksLabel { get; private set; } = string.Empty;

    /// <summary>"Pack" - the Packs table's name header.</summary>
    public string PackColumnPack { get; private set; } = string.Empty;

    /// <summary>"Holds" - the Packs table's units-in-a-pack header.</summary>
    public string PackColumnHolds { get; private set; } = string.Empty;

    /// <summary>"Price" - the Packs table's selling-price header.</summary>
    public string PackColumnPrice { get; private set; } = string.Empty;

    /// <summary>"MRP" - the Packs table's printed-price header.</summary>
    public string PackColumnMrp { get; private set; } = string.Empty;

    /// <summary>"Sold" - the Packs table's sold-on-counter header.</summary>
    public string PackColumnSold { get; private set; } = string.Empty;

    /// <summary>"Lots", the lots caption.</summary>
    public string LotsLabel { get; private set; } = string.Empty;

    /// <summary>"Lot" - the table's batch-number header.</summary>
    public string LotColumnLot { get; private set; } = string.Empty;

    /// <summary>"Expires" - the table's expiry header.</summary>
    public string LotColumnExpires { get; private set; } = string.Empty;

    /// <summary>"Status" - the table's held-or-frozen header.</summary>
    public string LotColumnStatus { get; private set; } = string.Empty;

    /// <summary>The table's quantity header - "Tablets", named for the product's base unit.</summary>
    public string LotColumnQuantity { get; private set; } = string.Empty;

    /// <summary>"Units", the serial units caption.</summary>
    public string UnitsLabel { get; private set; } = string.Empty;

    // ---- Identity ------------------------------------------------------------------

    /// <summary>The product's name, with its option words when it is an option.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>"Brand · category · code", the line under the name.</summary>
    public string Subtitle { get; private set; } = string.Empty;

    /// <summary>"Active" or "Archived", the status pill's text.</summary>
    public string StatusText { get; private set; } = string.Empty;

    /// <summary>The status pill's colour.</summary>
    public StatusTone StatusTone { get; private set; } = StatusTone.Positive;

    /// <summary>"N options", the signal that the product is a parent with children.</summary>
    public string OptionsPillText { get; private set; } = string.Empty;

    /// <summary>True when the product has options, so the pill belongs.</summary>
    public bool HasOptionsPill { get; private set; }

    /// <summary>The price, a lowest-to-highest range across options and packs.</summary>
    public string PriceText { get; private set; } = string.Empty;

    /// <summary>The printed price under the price, where one is printed.</summary>
    public string MrpText { get; private set; } = string.Empty;

    /// <summary>True when a printed price is shown at all.</summary>
    public bool HasMrp => MrpText.Length > 0;

    /// <summary>True when the panel reads and shows stock; false leaves the stock sections out.</summary>
    public bool ShowsStock { get; init; } = true;

    /// <summary>"Cost", the cost row's caption.</summary>
    public string CostLabel { get; private set; } = string.Empty;

    /// <summary>The cost, a range, for someone cleared to see cost; empty otherwise.</summary>
    public string CostText { get; private set; } = string.Empty;

    /// <summary>"Min price" - the minimum selling allowance.</summary>
    public string MinPriceLabel { get; private set; } = string.Empty;

    /// <summary>The minimum selling allowance, a range across packs.</summary>
    public string MinPriceText { get; private set; } = string.Empty;

    /// <summary>True when the cost row has a cost or a minimum price to show.</summary>
    public bool HasCostRow => HasCost || HasMinPrice;

    /// <summary>True when there is a cost to show.</summary>
    public bool HasCost => CostText.Length > 0;

    /// <summary>True when there is a minimum selling allowance to show.</summary>
    public bool HasMinPrice => MinPriceText.Length > 0;

    // ---- Summary -------------------------------------------------------------------

    /// <summary>The product's picture, or null when it has none.</summary>
    public Bitmap? Picture => picture;

    /// <summary>The places the product rests, one row each.</summary>
    public BatchCollection<DetailPlaceRow> Places { get; } = [];

    /// <summary>True when the summary shows a places table.</summary>
    public bool HasPlaces { get; private set; }

    /// <summary>"6.000 tablets in all" - the total above the places table.</summary>
    public string StockTotalText { get; private set; } = string.Empty;

    // ---- Options -------------------------------------------------------------------

    /// <summary>The grid's cells, row by row, the row heading first in each line.</summary>
    public BatchCollection<DetailGridCell> GridCells { get; } = [];

    /// <summary>How many columns the grid's cells wrap at: the column list's values plus the row-heading column.</summary>
    public int GridColumns { get; private set; } = 1;

    /// <summary>True when the product has an option grid to show.</summary>
    public bool HasGrid { get; private set; }

    // ---- Barcodes ------------------------------------------------------------------

    /// <summary>The product's barcodes, one row each.</summary>
    public BatchCollection<DetailBarcodeRow> Barcodes { get; } = [];

    /// <summary>How many barcodes the product has, for the caption.</summary>
    public string BarcodesCountText { get; private set; } = string.Empty;

    /// <summary>"and 12 more" when the list was cut, where barcodes were cut; empty otherwise.</summary>
    public string BarcodesMoreText { get; private set; } = string.Empty;

    /// <summary>True when the product has barcodes to show.</summary>
    public bool HasBarcodes { get; private set; }

    /// <summary>True when the barcode list was cut at its page.</summary>
    public bool HasBarcodesMore => BarcodesMoreText.Length > 0;

    // ---- Supply --------------------------------------------------------------------

    /// <summary>The preferred supplier, for a product with one.</summary>
    public string SupplierName { get; private set; } = string.Empty;

    /// <summary>"Preferred · last supplied 12 March · Rs 180.00", what the supplier relationship says.</summary>
    public string SupplierDetail { get; private set; } = string.Empty;

    /// <summary>True when the product has a preferred supplier on record.</summary>
    public bool HasSupplier { get; private set; }

    // ---- Medicine ------------------------------------------------------------------

    /// <summary>The generic name; the dash when there is none.</summary>
    public string GenericName { get; private set; } = string.Empty;

    /// <summary>The salt composition.</summary>
    public string SaltComposition { get; private set; } = string.Empty;

    /// <summary>The strength and form, joined with a dot.</summary>
    public string StrengthForm { get; private set; } = string.Empty;

    /// <summary>The storage conditions.</summary>
    public string Storage { get; private set; } = string.Empty;

    /// <summary>True when the product is a medicine, so its tab opens.</summary>
    public bool HasMedicine { get; private set; }

    // ---- Packs ---------------------------------------------------------------------

    /// <summary>The product's packs, one row each.</summary>
    public BatchCollection<DetailPackRow> Packs { get; } = [];

    /// <summary>True when the product sells or holds more than its base unit.</summary>
    public bool HasPacks { get; private set; }

    /// <summary>"Prices are per tablet" - the note under the packs table.</summary>
    public string PacksNote { get; private set; } = string.Empty;

    // ---- Lots ----------------------------------------------------------------------

    /// <summary>The product's lots, one row each.</summary>
    public BatchCollection<DetailLotRow> Lots { get; } = [];

    /// <summary>True when the product has lots to show.</summary>
    public bool HasLots { get; private set; }

    /// <summary>"37 tablets sellable · 47 on hand" - the sellable and on-hand counts, stated side by side.</summary>
    public string LotsNote { get; private set; } = string.Empty;

    /// <summary>"and 3 more" when the table was cut at its page; empty otherwise.</summary>
    public string LotsMoreText { get; private set; } = string.Empty;

    /// <summary>True when the lot table was cut at its page.</summary>
    public bool HasLotsMore => LotsMoreText.Length > 0;

    // ---- Units ---------------------------------------------------------------------

    /// <summary>The product's devices and numbered softlines, one row each.</summary>
    public BatchCollection<DetailUnitRow> Units { get; } = [];

    /// <summary>True when the product has serial units to show.</summary>
    public bool HasUnits { get; private set; }

    /// <summary>"5 in all" - how many units the product has on record.</summary>
    public string UnitsCountText { get; private set; } = string.Empty;

    /// <summary>"and 7 more" when the table was cut at its page; empty otherwise.</summary>
    public string UnitsMoreText { get; private set; } = string.Empty;

    /// <summary>True when the unit list was cut at its page.</summary>
    public bool HasUnitsMore => UnitsMoreText.Length > 0;

    // ---- Value ---------------------------------------------------------------------

    /// <summary>The stock's value at cost, for someone cleared to see cost. Empty without that right or with nothing in stock.</summary>
    public string StockValueText { get; private set; } = string.Empty;

    /// <summary>True when the stock is worth something to show.</summary>
    public bool HasStockValue => StockValueText.Length > 0;

    /// <summary>Why the cost and value are absent, for the operator without that right.</summary>
    public string CostNote { get; private set; } = string.Empty;

    /// <summary>True when the operator may not see cost, so the note stands in for the figures.</summary>
    public bool HasCostNote => CostNote.Length > 0;

    /// <summary>Shows a product.</summary>
    /// <param name="productUid">The product, or null to show nothing.</param>
    /// <returns>A task that completes once the read has drawn.</returns>
    public Task ShowAsync(Guid? productUid) => ShowCoreAsync(productUid, null, force: false);

    /// <summary>Shows a product, starting from a preferred pack.</summary>
    /// <param name="productUid">The product, or null to show nothing.</param>
    /// <param name="preferredUnitUid">The packaging to start from, or null for the default.</param>
    /// <returns>A task that completes once the read has drawn.</returns>
    public Task ShowAsync(Guid? productUid, Guid? preferredUnitUid) => ShowCoreAsync(productUid, preferredUnitUid, force: false);

    /// <summary>Re-reads the product already being shown, keeping the pack the operator last asked for.</summary>
    /// <returns>A task that completes once the re-read has drawn.</returns>
    /// <remarks>
    /// A stock change while the same row stays selected neither moves the cursor nor changes the selection,
    /// so the screen re-shows nothing; this reads the product again regardless.
    /// </remarks>
    public Task RefreshAsync()
    {
        if (requestedUid is not { } uid)
        {
            return Task.CompletedTask;
        }
        return ShowCoreAsync(uid, requestedPreferred, force: true);
    }

    /// <summary>Opens the shown product in the full screen.</summary>
    public void Open()
    {
        if (shownUid is { } uid)
        {
            OpenRequested?.Invoke(this, uid);
        }
    }

    /// <summary>Asks to show another option, from the grid or an option's row.</summary>
    /// <param name="variantUid">The product to show.</param>
    public void ChooseOption(Guid variantUid) => OptionChosen?.Invoke(this, variantUid);

    // ---- The show sequence ---------------------------------------------------------

    private async Task ShowCoreAsync(Guid? productUid, Guid? preferredUnitUid, bool force)
    {
        // Skips a repeat of the same request, so a cursor that re-announces the row it already
        // sits on starts no new soak. It skips only while that request is still in flight or
        // already shown; once a notice is showing for it, the same uid is read again.
        if (!force && productUid is not null && productUid == requestedUid && preferredUnitUid == requestedPreferred && (pending is not null || (state == PanelState.Showing && shownUid == productUid)))
        {
            return;
        }

        // Cancels the previous soak first, so at most one read is pending. The version bump below
        // is what makes a read that was already past its await drop its result.
        CancelPending();
        if (productUid is null)
        {
            // Bumping the version even for null makes any read still in flight drop its result, so
            // a cleared panel never fills back in.
            version++;
            requestedUid = null;
            requestedPreferred = null;
            shownUid = null;
            details = null;
            picture = null;
            state = PanelState.Empty;
            // Resolve sets the notice back to the Empty text, because the state is Empty by this
            // point.
            Resolve();
            Notify(string.Empty);
            return;
        }

        // The request is recorded before the soak, so RefreshAsync and the repeat check see the
        // newest ask even while nothing is drawn yet.
        requestedUid = productUid;
        requestedPreferred = preferredUnitUid;

        var soak = new CancellationTokenSource();
        var token = soak.Token;
        pending = soak;
        // Each show takes its own number. A show whose number no longer matches version was
        // overtaken and must not draw, whether or not its token was cancelled in time.
        var mine = ++version;
        var uid = productUid.Value;
        try
        {
            // A zero or negative delay reads at once, without the soak, so a caller can turn the
            // soak off.
            if (SelectionDelay > TimeSpan.Zero)
            {
                // ConfigureAwait(true) keeps the rest on the UI context, which Draw needs because
                // it touches bound properties and collections.
                await Task.Delay(SelectionDelay, token).ConfigureAwait(true);
            }
            // Checked again after the delay, because a cancel can race with the delay's own
            // completion.
            if (mine != version)
            {
                return;
            }

            // The actor is asked only after the soak, so the check sees whoever is signed in when
            // the row settles, not when it was first passed over.
            var who = actor();
            // With nobody signed in, the panel refuses without reading.
            if (who is null)
            {
                Draw(PanelState.Refused, read: null, bitmap: null);
                return;
            }

            // The read and the picture, both off the UI thread.
            var (outcome, bitmap) = await Task.Run(async () =>
            {
                // Without stock, the lot and unit pages ask for zero rows and no preferred pack is
                // passed; only the last list still asks for ListedRows.
                var read = await operation.InvokeAsync(
                    who,
                    ShowsStock ? new ProductDetailsRequest(uid, ListedRows, ListedRows, ListedRows, preferredUnitUid) : new ProductDetailsRequest(uid, 0, 0, ListedRows),
                    token).ConfigureAwait(false);
                // The picture is fetched only when the read reports a picture hash. A product with
                // a hash but no bitmap from the reader still shows, with no picture.
                Bitmap? loaded = read.Result?.PictureHash is null
                    ? null
                    : pictures([uid]).TryGetValue(uid, out var one) ? one : null;
                return (read, loaded);
            }, token).ConfigureAwait(true);

            // A newer selection may have started while the read ran. Its result wins, so this one
            // is thrown away without drawing.
            if (mine != version)
            {
                return;
            }
            // Any verdict other than Succeeded is shown as a refusal, so no partial details
            // appear.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                Draw(PanelState.Refused, read: null, bitmap: null);
                return;
            }
            // A succeeded read with no result means the product is gone, for example archived
            // since the list was drawn.
            if (outcome.Result is null)
            {
                Draw(PanelState.Missing, read: null, bitmap: null);
                return;
            }

            Draw(PanelState.Showing, outcome.Result, bitmap);
        }
        catch (OperationCanceledException)
        {
            // A later selection took over; the soak or the awaited read ended without drawing anything.
        }
        finally
        {
            if (pending == soak)
            {
                pending = null;
            }
        }
    }

    private void CancelPending()
    {
        // Pending is cleared before Cancel runs, so code that reacts to the cancel never sees this
        // source as still pending.
        var stopping = pending;
        pending = null;
        stopping?.Cancel();
    }

    /// <summary>
    /// The only place state and DrawnCount change after a read. A notice state clears details,
    /// picture and shownUid together, so Current and ShownProductUid never point at a product that
    /// is not on screen.
    /// </summary>
    private void Draw(PanelState next, ProductDetails? read, Bitmap? bitmap)
    {
        state = next;
        details = read;
        picture = bitmap;
        shownUid = read?.ProductUid;
        DrawnCount++;

        if (read is null)
        {
            // Only Missing and Refused reach here with no read. Any state other than Missing gets
            // the refusal text.
            Notice = Localiser.Text(next == PanelState.Missing ? ProductDetailsStringKeys.Missing : ProductDetailsStringKeys.Refused);
        }
        else
        {
            Fill(read);
        }
        // An empty name reports every property as changed, so the view refreshes all bindings
        // after one draw.
        Notify(string.Empty);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = Localiser.Text(ProductDetailsStringKeys.Title);
        HideLabel = Localiser.Text(ProductDetailsStringKeys.Hide);
        OpenLabel = Localiser.Text(ProductDetailsStringKeys.OpenProduct);
        OpenKey = Localiser.Text(ProductsPageStringKeys.KeyEnter);
        OpenHint = Localiser.Text(ProductDetailsStringKeys.OpenHint);
        StockByPlaceLabel = Localiser.Text(ProductDetailsStringKeys.StockByPlace);
        OptionsLabel = Localiser.Text(ProductDetailsStringKeys.Options);
        OptionsNote = Localiser.Text(ProductDetailsStringKeys.OptionsStockEach);
        BarcodesLabel = Localiser.Text(ProductDetailsStringKeys.Barcodes);
        SupplierLabel = Localiser.Text(ProductDetailsStringKeys.Supplier);
        GenericNameLabel = Localiser.Text(ProductDetailsStringKeys.GenericName);
        SaltLabel = Localiser.Text(ProductDetailsStringKeys.SaltComposition);
        StrengthFormLabel = Localiser.Text(ProductDetailsStringKeys.StrengthForm);
        StorageLabel = Localiser.Text(ProductDetailsStringKeys.Storage);
        PacksLabel = Localiser.Text(ProductDetailsStringKeys.Packs);
        PackColumnPack = Localiser.Text(ProductDetailsStringKeys.PackColumnPack);
        PackColumnHolds = Localiser.Text(ProductDetailsStringKeys.PackColumnHolds);
        PackColumnPrice = Localiser.Text(ProductDetailsStringKeys.PackColumnPrice);
        PackColumnMrp = Localiser.Text(ProductDetailsStringKeys.PackColumnMrp);
        PackColumnSold = Localiser.Text(ProductDetailsStringKeys.PackColumnSold);
        LotsLabel = Localiser.Text(ProductDetailsStringKeys.Lots);
        LotColumnLot = Localiser.Text(ProductDetailsStringKeys.LotColumnLot);
        LotColumnExpires = Localiser.Text(ProductDetailsStringKeys.LotColumnExpires);
        LotColumnStatus = Localiser.Text(ProductDetailsStringKeys.LotColumnStatus);
        UnitsLabel = Localiser.Text(ProductDetailsStringKeys.Units);

        OptionsPillText = Localiser.Text(ProductDetailsStringKeys.PillOptions);

        CostLabel = Localiser.Text(ProductDetailsStringKeys.Cost);
        MinPriceLabel = Localiser.Text(ProductDetailsStringKeys.MinPrice);

        // The notice follows the current state, so a language change keeps a refusal or missing
        // notice in the new language.
        Notice = state switch
        {
            PanelState.Refused => Localiser.Text(ProductDetailsStringKeys.Refused),
            PanelState.Missing => Localiser.Text(ProductDetailsStringKeys.Missing),
            _ => Localiser.Text(ProductDetailsStringKeys.Empty),
        };

        // Refills from the cached details rather than reading again, so switching language costs
        // no read.
        if (details is not null)
        {
            Fill(details);
        }
    }

    // ---- Filling the tabs ----------------------------------------------------------

    private void Fill(ProductDetails read)
    {
        var dash = Localiser.Text(StockOnHandStringKeys.Nothing);
        var separator = Localiser.Text(ProductDetailsStringKeys.Separator);
        // The abbreviation is preferred; the unit code stands in when the abbreviation is empty.
        var unit = read.UnitAbbreviation.Length > 0 ? read.UnitAbbreviation : read.UnitCode;

        // Option words are added only for an option that has them; a parent keeps its bare name.
        Name = read.IsOption && read.OptionWords.Count > 0
            ? read.Name + separator + string.Join(separator, read.OptionWords)
            : read.Name;
        // The category shown is the last entry of the path. Empty parts are left out, so no
        // separator is doubled or left dangling.
        Subtitle = string.Join(separator, new[] { read.Brand, read.CategoryPath.Count > 0 ? read.CategoryPath[^1] : string.Empty, read.Sku }
            .Where(part => part.Length > 0));

        StatusText = Localiser.Text(read.IsArchived ? ProductDetailsStringKeys.PillArchived : ProductDetailsStringKeys.PillActive);
        StatusTone = read.IsArchived ? StatusTone.Neutral : StatusTone.Positive;
        // The options pill depends on ShowsStock as well as HasOptions, because the grid it points
        // to is shown only with stock.
        HasOptionsPill = ShowsStock && read.HasOptions;
        PriceText = RangeText(read.PriceFrom, read.PriceTo, read.PriceUnitName, Localiser.Text(ProductsPageStringKeys.NoPrice));
        // Passing "none" as empty makes a missing printed price hide the MRP line, through HasMrp.
        var printed = RangeText(read.MrpFrom, read.MrpTo, string.Empty, string.Empty);
        MrpText = printed.Length == 0 ? string.Empty : Localiser.Text(ProductDetailsStringKeys.Mrp, new Dictionary<string, string>(StringComparer.Ordinal) { ["price"] = printed });

        // Cost and minimum price say "per unit" only when there is more than one pack, since with
        // one pack the base unit is the only way to read them.
        var roundTo = read.Packs.Count > 1 ? read.UnitName : string.Empty;
        // Without the cost right, both stay empty. HasCostRow then hides the row, and CostNote
        // explains why.
        CostText = read.ShowsCost ? RangeText(read.CostFrom, read.CostTo, roundTo, string.Empty) : string.Empty;
        MinPriceText = read.ShowsCost ? RangeText(read.MinPriceFrom, read.MinPriceTo, roundTo, string.Empty) : string.Empty;

        // The place rows and HasPlaces are gated on ShowsStock, but StockTotalText below is set
        // either way.
        Places.ReplaceAll(!ShowsStock ? [] : read.Places.Select(place => new DetailPlaceRow(place.Name, Quantity(place.Quantity, unit), place.Quantity == 0)));
        HasPlaces = ShowsStock && read.Places.Count > 0;
        // In this text, 6 comes out as "6.000 tablets" because the formatter always writes three
        // decimals.
        StockTotalText = Localiser.Text(ProductDetailsStringKeys.StockInAll, new Dictionary<string, string>(StringComparer.Ordinal) { ["quantity"] = Quantity(read.TotalStock, unit) });

        FillGrid(read);

        Barcodes.ReplaceAll(read.Barcodes.Select(barcode => new DetailBarcodeRow(barcode.Value, barcode.PackName is { Length: > 0 } pack ? pack : string.Join(separator, barcode.OptionWords))));
        // The count comes from BarcodeCount, not from the rows read, because the list holds at
        // most one page.
        HasBarcodes = read.BarcodeCount > 0;
        BarcodesCountText = read.BarcodeCount > 0 ? Localiser.Text(ProductDetailsStringKeys.BarcodesInAll, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(read.BarcodeCount) }) : string.Empty;
        // The overflow is total minus rows read. For example, 20 barcodes with 8 read gives "and
        // 12 more".
        BarcodesMoreText = read.BarcodeCount > read.Barcodes.Count ? Localiser.Text(ProductDetailsStringKeys.BarcodesMore, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(read.BarcodeCount - read.Barcodes.Count) }) : string.Empty;

        HasSupplier = read.Supplier is not null;
        SupplierName = read.Supplier?.Name ?? string.Empty;
        SupplierDetail = read.Supplier is null ? string.Empty : SupplierText(read.Supplier, separator);

        HasMedicine = read.Medicine is not null;
        GenericName = OrDash(read.Medicine?.GenericName, dash);
        SaltComposition = OrDash(read.Medicine?.SaltComposition, dash);
        var strengthForm = read.Medicine is null ? string.Empty : string.Join(separator, new[] { read.Medicine.Strength, read.Medicine.DosageForm }.Where(part => part.Length > 0));
        // Strength and form are joined only when each is present, and the whole field falls back
        // to the dash when both are empty.
        StrengthForm = strengthForm is { Length: > 0 } ? strengthForm : dash;
        Storage = OrDash(read.Medicine?.StorageConditions, dash);

        FillPacks(read, dash);
        FillLots(read, dash);
        FillUnits(read);

        // Stock value needs stock shown, the cost right and a value present; missing any one
        // leaves it empty and hidden.
        StockValueText = ShowsStock && read.ShowsCost && read.StockValue is { } value ? Localiser.Text(ProductDetailsStringKeys.StockValue, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(value) }) : string.Empty;
        CostNote = read.ShowsCost ? string.Empty : Localiser.Text(ProductDetailsStringKeys.CostNote);
    }

    private void FillGrid(ProductDetails read)
    {
        var grid = read.Options;
        // HasGrid also needs at least one option. The cells are still built for a grid with none,
        // and only the flag hides them.
        HasGrid = ShowsStock && grid is not null && grid.OptionCount > 0;
        if (grid is null || !ShowsStock)
        {
            GridColumns = 1;
            GridCells.ReplaceAll([]);
            return;
        }

        var separator = Localiser.Text(ProductDetailsStringKeys.Separator);
        var cells = new List<DetailGridCell>();
        var width = grid.ColumnValues.Count;
        // There is one more column than values, for the row headings. With three column values the
        // cells wrap at four.
        GridColumns = width + 1;

        // Row one: the corner, then one heading per column option.
        cells.Add(new DetailGridCell(string.Empty, DetailGridCellKind.Corner, null, string.Empty, false, false));
        // Column headings take cell prices only; a column whose cells are all null gets an empty
        // heading.
        for (var column = 0; column < width; column++)
        {
            // The price over the column, where every cell below it agrees on one; empty where they do
            // not, so the eye skips a variable-priced column instead of reading a wrong number.
            Money? heading = null;
            var agreed = true;
            var seen = false;
            foreach (var row in grid.Cells)
            {
                // Each row of Cells is assumed to be at least as wide as ColumnValues; a shorter
                // row would throw here.
                var cell = row[column];
                if (cell is null)
                {
                    continue;
                }
                if (!seen)
                {
                    heading = cell.Price;
                    seen = true;
                }
                else if (cell.Price != heading)
                {
                    agreed = false;
                }
            }
            cells.Add(new DetailGridCell(string.Join(separator, grid.ColumnValues[column]), DetailGridCellKind.ColumnHeading, null, heading is { } shared && agreed ? Formatter.Amount(shared) : string.Empty, false, false));
        }

        for (var row = 0; row < grid.RowLabels.Count; row++)
        {
            cells.Add(new DetailGridCell(grid.RowLabels[row], DetailGridCellKind.RowHeading, null, string.Empty, false, false));
            for (var column = 0; column < width; column++)
            {
                var cell = grid.Cells[row][column];
                // A cell whose variant is the shown product is flagged, so the grid marks where
                // the operator stands.
                cells.Add(cell is null
                    ? new DetailGridCell(string.Empty, DetailGridCellKind.Empty, null, string.Empty, false, false)
                    : new DetailGridCell(Formatter.Number(cell.Stock, 3), DetailGridCellKind.Cell, cell.VariantUid, string.Empty, cell.VariantUid == read.ProductUid, cell.IsArchived));
            }
        }

        GridCells.ReplaceAll(cells);
    }

    private void FillPacks(ProductDetails read, string dash)
    {
        // A single pack is just the base unit, so the table and its note are shown only when there
        // are two or more.
        HasPacks = read.Packs.Count > 1;
        if (!HasPacks)
        {
            Packs.ReplaceAll([]);
            PacksNote = string.Empty;
            return;
        }

        // A count of 2 is passed so the note reads in the plural, as in "per tablet" against
        // "tablets".
        PacksNote = Localiser.Text(ProductDetailsStringKeys.PacksNote, new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = Words(read.UnitName, 2) });
        // The tone is picked by position, so the first three packs differ and every pack after
        // that shares Warn.
        Packs.ReplaceAll(read.Packs.Select((pack, index) => new DetailPackRow(
            pack.Name.ToUpperInvariant(),
            index switch { 0 => StatusTone.Neutral, 1 => StatusTone.Info, 2 => StatusTone.Positive, _ => StatusTone.Warn },
            HoldsText(pack, read.UnitName),
            pack.Price is { } selling ? Formatter.AmountPlain(selling) : dash,
            pack.Mrp is { } printed ? Formatter.AmountPlain(printed) : dash,
            Localiser.Text(pack.IsSold ? ProductDetailsStringKeys.PackYes : pack.IsBought ? ProductDetailsStringKeys.PackBoughtOnly : ProductDetailsStringKeys.PackNo),
            pack.IsDefaultSell)));
    }

    /// <summary>
    /// The name is lowercased before pluralising, so a capitalised unit name reads naturally
    /// mid-sentence.
    /// </summary>
    private static string Words(string name, decimal count) => UnitPlural.For(name.ToLowerInvariant(), count);

    private string HoldsText(ProductPackDetail pack, string unitName) => pack.NextLowerName.Length > 0
        ? Localiser.Text(ProductDetailsStringKeys.PackHoldsLevel, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(pack.Factor), ["unit"] = Words(unitName, pack.Factor), ["inner_count"] = Formatter.Count(pack.NextLowerCount), ["inner"] = Words(pack.NextLowerName, pack.NextLowerCount) })
        : Localiser.Text(ProductDetailsStringKeys.PackHolds, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(pack.Factor), ["unit"] = Words(unitName, pack.Factor) });

    private void FillLots(ProductDetails read, string dash)
    {
        HasLots = ShowsStock && read.LotCount > 0;
        if (!HasLots)
        {
            Lots.ReplaceAll([]);
            LotsNote = string.Empty;
            LotsMoreText = string.Empty;
            return;
        }

        var plural = UnitPlural.Of(read.UnitName);
        // Only the first letter of the plural is capitalised, which turns "tablets" into the
        // header "Tablets". An empty plural stays empty, so plural[0] never runs on it.
        LotColumnQuantity = plural.Length == 0 ? plural : char.ToUpperInvariant(plural[0]) + plural[1..];
        // These counts carry no unit because the quantity header already names it.
        LotsNote = Localiser.Text(ProductDetailsStringKeys.LotsNote, new Dictionary<string, string>(StringComparer.Ordinal) { ["sellable"] = Quantity(read.LotsSellable, string.Empty), ["on_hand"] = Quantity(read.LotsOnHand, string.Empty) });
        // An expired lot is frozen and reads as danger; one in its return or discount window warns;
        // any other lot is held.
        Lots.ReplaceAll(read.Lots.Select(lot => new DetailLotRow(
            lot.LotNumber is { Length: > 0 } number ? number : dash,
            lot.ExpiresOn is { } expires ? Formatter.BusinessDate(expires) : dash,
            Localiser.Text(lot.Status is ExpiryStatus.Expired ? ProductDetailsStringKeys.LotFrozen : ProductDetailsStringKeys.LotHeld),
            lot.Status switch
            {
                ExpiryStatus.Expired => StatusTone.Danger,
                ExpiryStatus.InReturnWindow or ExpiryStatus.InDiscountWindow => StatusTone.Warn,
                _ => StatusTone.Info,
            },
            Quantity(lot.Quantity, string.Empty))));
        LotsMoreText = read.LotCount > read.Lots.Count ? Localiser.Text(ProductDetailsStringKeys.LotsMore, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(read.LotCount - read.Lots.Count) }) : string.Empty;
    }

    private void FillUnits(ProductDetails read)
    {
        HasUnits = ShowsStock && read.UnitCount > 0;
        if (!HasUnits)
        {
            Units.ReplaceAll([]);
            UnitsCountText = string.Empty;
            UnitsMoreText = string.Empty;
            return;
        }

        UnitsCountText = Localiser.Text(ProductDetailsStringKeys.UnitsCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(read.UnitCount) });
        var separator = Localiser.Text(ProductDetailsStringKeys.Separator);
        Units.ReplaceAll(read.Units.Select(unit =>
        {
            var codes = string.Join(separator, unit.Codes.Select(code => code.Value));
            string stateText;
            // A unit that is still to be checked shows that state instead of its condition. A
            // condition not in the list shows nothing.
            if (unit.State == SerialState.ToCheck)
            {
                stateText = Localiser.Text(ProductDetailsStringKeys.UnitToCheck);
            }
            else
            {
                stateText = unit.Condition switch
                {
                    DeviceCondition.NewSealed => Localiser.Text(ProductDetailsStringKeys.ConditionNewSealed),
                    DeviceCondition.NewOpenBox => Localiser.Text(ProductDetailsStringKeys.ConditionNewOpenBox),
                    DeviceCondition.Used => Localiser.Text(ProductDetailsStringKeys.ConditionUsed),
                    DeviceCondition.Refurbished => Localiser.Text(ProductDetailsStringKeys.ConditionRefurbished),
                    _ => string.Empty,
                };
            }

            var facts = unit.Covers.Select(cover => Localiser.Text(ProductDetailsStringKeys.UnitWarranty, new Dictionary<string, string>(StringComparer.Ordinal) { ["cover"] = cover.CoverName, ["date"] = Formatter.BusinessDate(cover.EndsOn) })).ToList();
            if (unit.BatteryHealthPercent is { } battery)
            {
                // The battery value is a whole percent, so it is divided by 100 before Percent
                // formats it. For example, 87 becomes 0.87, which shows as 87%.
                facts.Add(Localiser.Text(ProductDetailsStringKeys.UnitBattery, new Dictionary<string, string>(StringComparer.Ordinal) { ["percent"] = Formatter.Percent(battery / 100m) }));
            }
            if (unit.Note.Length > 0)
            {
                facts.Add(unit.Note);
            }

            var price = unit.SellingPrice is { } selling ? Formatter.Amount(selling) : string.Empty;
            return new DetailUnitRow(
                codes,
                price,
                stateText,
                unit.State == SerialState.ToCheck || unit.Condition is DeviceCondition.Used or DeviceCondition.Refurbished ? StatusTone.Warn : StatusTone.Positive,
                unit.PtaApproved is { } approved ? Localiser.Text(approved ? ProductDetailsStringKeys.PtaApproved : ProductDetailsStringKeys.PtaNot) : string.Empty,
                unit.PtaApproved == false ? StatusTone.Warn : StatusTone.Positive,
                Localiser.Text(ProductDetailsStringKeys.UnitCameIn, new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.DateOf(unit.CameInAt) }),
                string.Join(separator, facts));
        }));
        // The overflow works as for barcodes: total on record minus rows read. For example, 15
        // units with 8 read gives "and 7 more".
        UnitsMoreText = read.UnitCount > read.Units.Count ? Localiser.Text(ProductDetailsStringKeys.UnitsMore, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(read.UnitCount - read.Units.Count) }) : string.Empty;
    }

    private string SupplierText(ProductSupplierDetail supplier, string separator)
    {
        // The preferred label always comes first. The last-supplied date and agreed cost are added
        // only when they are recorded.
        var parts = new List<string> { Localiser.Text(ProductDetailsStringKeys.SupplierPreferred) };
        if (supplier.LastSuppliedOn is { } when)
        {
            parts.Add(Localiser.Text(ProductDetailsStringKeys.SupplierLast, new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(when) }));
        }
        if (supplier.AgreedCost is { } cost)
        {
            parts.Add(Localiser.Text(ProductDetailsStringKeys.SupplierAgreedCost, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(cost) }));
        }
        return string.Join(separator, parts);
    }

    /// <summary>
    /// A null low means there is no figure, so the caller's "none" text is used. A null high or one
    /// equal to low shows a single figure, with "per unit" when a unit is given. Otherwise it shows
    /// a range, where only the low amount is fully formatted and the high amount is written plain.
    /// </summary>
    private string RangeText(Money? low, Money? high, string perUnit, string none)
    {
        if (low is null)
        {
            return none;
        }
        if (high is null || high == low)
        {
            var text = Formatter.Amount(low.Value);
            return perUnit.Length == 0 ? text : Localiser.Text(ProductDetailsStringKeys.PricePer, new Dictionary<string, string>(StringComparer.Ordinal) { ["price"] = text, ["unit"] = perUnit.ToLowerInvariant() });
        }
        return Localiser.Text(ProductsPageStringKeys.PriceRange, new Dictionary<string, string>(StringComparer.Ordinal) { ["low"] = Formatter.Amount(low.Value), ["high"] = Formatter.AmountPlain(high.Value) });
    }

    /// <summary>
    /// Always three decimals, so whole numbers keep their decimals too. The unit is pluralised by
    /// the value, so 1.000 gets the singular form.
    /// </summary>
    private string Quantity(decimal value, string unit)
    {
        var number = Formatter.Number(value, 3);
        return unit.Length == 0 ? number : number + " " + UnitPlural.For(unit, value);
    }

    /// <summary>
    /// Whitespace-only text counts as empty and shows the dash.
    /// </summary>
    private static string OrDash(string? value, string dash) => string.IsNullOrWhiteSpace(value) ? dash : value;

    private enum PanelState
    {
        Empty,
        Showing,
        Refused,
        Missing,
    }
}
