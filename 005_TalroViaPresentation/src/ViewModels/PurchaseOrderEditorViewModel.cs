using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One purchase order as the owner edits it.</summary>
public sealed partial class PurchaseOrderEditorViewModel : LocalisedViewModel
{
    private readonly PurchaseOrderPageServices services;
    private readonly TalroVia.Presentation.Status.INotifier notifier;
    private readonly SupplierQuickAdd? supplierQuickAdd;
    private readonly bool showsCost;
    private readonly Guid clientKey = Guid.NewGuid();
    private Guid? orderUid;
    private string number = string.Empty;
    private Guid? createdBy;
    private bool isApproved;
    private bool isShared;
    private bool demandMode;
    private bool isDirty;
    private bool isBusy;
    private CategoryChoiceViewModel? selectedSupplier;
    private PurchaseLocationChoice selectedLocation;
    private DateOnly? orderDate;
    private DateOnly? expectedOn;
    private string note = string.Empty;
    private string scanText = string.Empty;
    private string supplierMessage = string.Empty;
    private string orderDateMessage = string.Empty;
    private int searchGeneration;
    private string supplierTerms = string.Empty;
    private readonly EntryPackState entryPacks;
    private string entryQuantity = string.Empty;
    private string entryCost = string.Empty;
    private ProductPickerWords? productWords;

    public event EventHandler<(Guid OrderUid, string Number)>? Sent;

    /// <summary>Raised when the owner asks to add a supplier <i>while picking one for an order</i>
    /// — carrying the field's typed text, to be the name the new supplier card opens with.</summary>
    public event EventHandler<string>? AddSupplierRequested;

    /// <summary>
    /// A new, empty order for the page: the active suppliers by name, the page's places with the working one
    /// chosen, today as the order date, and costs shown only to someone who may see them.
    /// </summary>
    public PurchaseOrderEditorViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PurchaseOrderPageServices services,
        TalroVia.Presentation.Status.INotifier notifier,
        SupplierQuickAdd? supplierQuickAdd = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(notifier);
        Localiser = localiser;
        Formatter = formatter;
        this.services = services;
        this.notifier = notifier;
        this.supplierQuickAdd = supplierQuickAdd;
        showsCost = services.Permissions.Has(Permissions.ProductViewCost);
        DateRule = TalroVia.Application.Input.InputRules.Date(formatter.Profile);
        Suppliers = new ObservableCollection<CategoryChoiceViewModel>(services.Suppliers.List(SupplierQuery.Active(500))
            .OrderBy(supplier => supplier.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(supplier => new CategoryChoiceViewModel(supplier.Uid, supplier.DisplayName)));
        RebuildSupplierOptions();
        Locations = new ObservableCollection<PurchaseLocationChoice>(services.Locations());
        Guid working = services.LocationUid();
        selectedLocation = Locations.FirstOrDefault(place => place.Uid == working) ?? Locations.FirstOrDefault()!;
        orderDate = services.Today();
        Lines = new ObservableCollection<IProductLineRow>();
        Found = new ObservableCollection<PurchaseFoundProduct>();
        EmptyLines = new EmptyLinesNotice(localiser, formatter);
        ProductScope = TalroVia.Application.Catalog.ProductPickScope.StockTracked;
        entryPacks = new EntryPackState(productUid => ReadEntryPackChoices(productUid), NotifyEntryPacks);
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public IInputRule DateRule { get; }

    // ---- the order -------------------------------------------------------

    public Guid? OrderUid { get { return orderUid; } }

    public string Number { get { return number; } }

    /// <summary>Whether the screen has been typed on since it was opened or last saved.</summary>
    public bool IsDirty { get { return isDirty; } }

    public bool HasWork
    {
        get
        {
            // Typing alone is not work to lose: the dirty flag counts only once the order holds a
            // line, a supplier or a note.
            return isDirty && (Lines.Count > 0 || SelectedSupplier.HasValue || note.Length > 0);
        }
    }

    /// <summary>Whether a save is running on this order.</summary>
    public bool IsBusy { get { return isBusy; } }

    /// <summary>Whether this user may write purchase orders at all.</summary>
    public bool CanWrite { get { return services.Permissions.Has(Permissions.PurchaseOrderCreate); } }

    /// <summary>Whether cost figures are shown on this device.</summary>
    public bool ShowsCost
    {
        get { return showsCost; }
    }

    /// <summary>
    /// Whether this order is a <b>requisition</b> — lines to be priced, with the supplier
    /// still to be chosen.
    /// </summary>
    public bool IsDemandMode { get { return demandMode; } }

    /// <summary>Whether the cost columns are shown — costs are shown and this is not a requisition.</summary>
    public bool ShowsCostColumns { get { return showsCost && !demandMode; } }

    /// <summary>Whether the owner sees the control that turns a requisition into an order.</summary>
    public bool CanAddCosts { get { return demandMode && showsCost; } }

    public string AddCostsLabel { get; private set; } = string.Empty;

    /// <summary>The supplier field's required mark — a requisition may leave the supplier open.</summary>
    public string SupplierRequiredText
    {
        get { return demandMode ? string.Empty : RequiredText; }
    }

    public string SupplierDemandHint
    {
        get { return demandMode ? Localiser.Text(PurchaseOrdersStringKeys.DemandSupplierHint) : string.Empty; }
    }

    /// <summary>The line under the supplier field — the supplier's terms, else the requisition hint while no supplier is chosen.</summary>
    public string SupplierHint
    {
        get
        {
            if (supplierTerms.Length > 0)
            {
                return supplierTerms;
            }
            return HasSupplier ? string.Empty : SupplierDemandHint;
        }
    }

    /// <summary>How many lines carry no cost.</summary>
    public int UnpricedCount
    {
        get { return Lines.OfType<PurchaseOrderLineViewModel>().Count(line => line.HasNoCost); }
    }

    public bool ShowsTotal { get { return !demandMode; } }

    /// <summary>Says the total leaves out the unpriced lines — empty on a requisition or when every line is priced.</summary>
    public string UnpricedText
    {
        get
        {
            if (demandMode || UnpricedCount <= 0)
            {
                return string.Empty;
            }
            return Localiser.Plural(PurchaseOrdersStringKeys.TotalExcludes, UnpricedCount,
                new Dictionary<string, string> { ["count"] = Formatter.Count(UnpricedCount) });
        }
    }

    public bool HasUnpriced { get { return UnpricedText.Length > 0; } }

    /// <summary>Turn the requisition into an order — clear the mode so costs can be entered.</summary>
    public void AddCosts()
    {
        // Only a requisition on a device that shows costs can be turned into an order.
        if (!(demandMode && showsCost)) return;
        demandMode = false;
        Refresh();
    }

    /// <summary>The page's picking — the suppliers in the standing set, sorted by name.</summary>
    public ObservableCollection<CategoryChoiceViewModel> Suppliers { get; }

    /// <summary>Whether a supplier is chosen for the order.</summary>
    public bool HasSupplier => selectedSupplier is not null;

    public CategoryChoiceViewModel? SelectedSupplier
    {
        get { return selectedSupplier; }
        set
        {
            // A null pick is ignored here; clearing the supplier goes through
            // SelectedSupplierOption instead.
            if (!value.HasValue) return;
            if (System.Collections.Generic.EqualityComparer<CategoryChoiceViewModel?>.Default.Equals(selectedSupplier, value))
            {
                return;
            }
            selectedSupplier = value;
            // The terms are read again for the new supplier, and line facts refresh without
            // waiting, as costs and stock depend on the supplier.
            supplierTerms = TermsOf(value.Value.Uid);
            supplierMessage = string.Empty;
            MarkDirty();
            Refresh();
            _ = RefreshFactsAsync();
        }
    }

    /// <summary>The suppliers as rows the SearchPicker draws.</summary>
    public ObservableCollection<PickerOption> SupplierOptions { get; } = [];

    /// <summary>Whether the supplier picker offers to add the typed name as a new supplier.</summary>
    public bool CanAddSupplier => supplierQuickAdd?.IsOffered ?? false;

    public string SupplierActionText => supplierQuickAdd?.ActionText ?? string.Empty;

    /// <summary>The owner asked to add the supplier the picker is searching for — hand the typed
    /// text to the page, which opens the supplier editor with it as the name.</summary>
    public void RequestAddSupplier(string typed)
    {
        if (CanAddSupplier)
        {
            AddSupplierRequested?.Invoke(this, typed ?? string.Empty);
        }
    }

    /// <summary>Rebuild the add-this row's sentence.</summary>
    public void RefreshSupplierAction()
    {
        Notify(nameof(CanAddSupplier));
        Notify(nameof(SupplierActionText));
    }

    /// <summary>The selected supplier as its option — for the SearchPicker's own value.</summary>
    public PickerOption? SelectedSupplierOption
    {
        get
        {
            // A choice with no uid has no option to show.
            if (!selectedSupplier.HasValue || !selectedSupplier.Value.Uid.HasValue) return null;
            var held = selectedSupplier.Value.Uid!.Value;
            return System.Linq.Enumerable.FirstOrDefault(SupplierOptions,
                option => option.Key is Guid uid && uid == held);
        }
        set
        {
            // The picker hands back guids (SupplierOptions' keys) — resolve each through
            // SelectedSupplier so the field holds the choice that carries that Uid.
            if (value?.Key is Guid chosen && Suppliers.Any(choice => choice.Uid == chosen))
            {
                SelectedSupplier = Suppliers.First(choice => choice.Uid == chosen);
                Notify(nameof(SelectedSupplierOption));
                return;
            }
            // Only a null value clears; clearing an already empty field marks nothing dirty.
            if (value is null && selectedSupplier.HasValue)
            {
                // Clearing the field unpicks the supplier.
                selectedSupplier = null;
                supplierTerms = string.Empty;
                MarkDirty();
                Refresh();
            }
        }
    }

    public string SupplierNoResults => Localiser.Text(PickerBoxStringKeys.NoResults);

    public string SupplierClear => Localiser.Text(PickerBoxStringKeys.Clear,
        new Dictionary<string, string> { ["field"] = SupplierLabel });

    /// <summary>Make this supplier the order's supplier — picking it in the field, and adding it to the picking the field offers if the owner made a new one rather than chose a listed one.</summary>
    public async System.Threading.Tasks.Task ChooseSupplierAsync(Guid supplierUid)
    {
        // A supplier made elsewhere (the quick add) is read in and inserted alphabetically before
        // it is picked.
        if (!Suppliers.Any(choice => choice.Uid == supplierUid))
        {
            var read = await System.Threading.Tasks.Task.Run(
                () => services.Suppliers.Find(supplierUid));
            if (read is null)
            {
                return;
            }
            var position = 0;
            // Inserts after every equal name, ignoring case, so the list stays sorted by name as
            // the field expects.
            while (position < Suppliers.Count
                && StringComparer.CurrentCultureIgnoreCase.Compare(Suppliers[position].Name, read.DisplayName) <= 0)
            {
                position++;
            }
            Suppliers.Insert(position, new CategoryChoiceViewModel(read.Uid, read.DisplayName));
            RebuildSupplierOptions();
        }
        SelectedSupplier = Suppliers.First(choice => choice.Uid == supplierUid);
        Notify(nameof(SelectedSupplierOption));
    }

    private void RebuildSupplierOptions()
    {
        SupplierOptions.Clear();
        foreach (var choice in Suppliers)
        {
            // A choice with no uid shows under Guid.Empty.
            SupplierOptions.Add(new PickerOption(choice.Uid ?? System.Guid.Empty, choice.Name));
        }
    }

    /// <summary>The locations the order may be for.</summary>
    public ObservableCollection<PurchaseLocationChoice> Locations { get; }

    /// <summary>Whether there is anything to pick — a picker with one answer is noise.</summary>
    public bool ShowsLocations { get { return Locations.Count > 1; } }

    public PurchaseLocationChoice SelectedLocation
    {
        get { return selectedLocation; }
        set
        {
            // A null location is ignored; the field always holds a choice once one is set.
            if (value is null || System.Collections.Generic.EqualityComparer<PurchaseLocationChoice>.Default.Equals(selectedLocation, value))
            {
                return;
            }
            selectedLocation = value;
            MarkDirty();
            _ = RefreshFactsAsync();
        }
    }

    public DateOnly? OrderDate
    {
        get { return orderDate; }
        set
        {
            if (orderDate == value) return;
            orderDate = value;
            orderDateMessage = string.Empty;
            MarkDirty();
            Notify(nameof(OrderDateMessage));
        }
    }

    public DateOnly? ExpectedOn
    {
        get { return expectedOn; }
        set
        {
            if (expectedOn == value) return;
            expectedOn = value;
            MarkDirty();
        }
    }

    public string Note
    {
        get { return note; }
        set
        {
            var normalised = value ?? string.Empty;
            if (string.Equals(note, normalised, StringComparison.Ordinal)) return;
            note = normalised;
            MarkDirty();
        }
    }

    public string SupplierTerms { get { return supplierTerms; } }

    public bool HasSupplierTerms { get { return supplierTerms.Length > 0; } }

    // ---- the lines -------------------------------------------------------

    public ObservableCollection<IProductLineRow> Lines { get; }

    public string ScanText
    {
        get { return scanText; }
        set { scanText = value ?? string.Empty; }
    }

    /// <summary>The products the entry fields search.</summary>
    public TalroVia.Application.Catalog.IProductPicking ProductSource { get { return services.Picking; } }

    /// <summary>The app's catalog — the order picks from its items. A picked item is made into a product when the order is saved.</summary>
    public TalroVia.Application.Catalog.ILibraryPicking? LibrarySource { get { return services.Library; } }

    /// <summary>Whether the order holds a library item — which the order makes into a PRODUCT as it saves.</summary>
    public bool HasLibraryLines
    {
        get { return Lines.OfType<PurchaseOrderLineViewModel>().Any(line => line.IsLibrary); }
    }

    /// <summary>The notice for catalog picks that will be made into products.</summary>
    public string LibraryMakesText
    {
        get
        {
            // Counts distinct catalog items, since several lines may share one item.
            var made = Lines.OfType<PurchaseOrderLineViewModel>().Where(line => line.IsLibrary)
                .Select(line => line.LibraryItem.ItemUid).Distinct().Count();
            return TalroVia.Presentation.Purchases.LibraryLines.MakesText(Localiser, Formatter, made);
        }
    }

    /// <summary>The entry fields' pickers — the purchase order's own product search.</summary>
    public TalroVia.Application.Catalog.ProductPickScope ProductScope { get; }

    /// <summary>The words the product picker uses on this order.</summary>
    public ProductPickerWords ProductWords
    {
        get { return productWords ?? (productWords = new ProductPickerWords(Localiser, Formatter, null, null, null, false)); }
    }

    private TalroVia.Application.Catalog.ProductPick? entryPick;
    private string entryCode = string.Empty;

    /// <summary>The product picked in the entry fields, held until <i>Add</i>.</summary>
    public TalroVia.Application.Catalog.ProductPick? EntryPick { get { return entryPick; } }

    public string EntryQuantity
    {
        get { return entryQuantity; }
        set { entryQuantity = value ?? string.Empty; }
    }

    public string EntryCost
    {
        get { return entryCost; }
        set { entryCost = value ?? string.Empty; }
    }

    /// <summary>The unit word beside Quantity — blank while pack choices are shown, since they name their own pack.</summary>
    public string EntryUnit
    {
        get { return HasEntryPacks ? string.Empty : entryPick?.UnitCode ?? string.Empty; }
    }

    /// <summary>The pack choices the picked item is bought in.</summary>
    public IReadOnlyList<PackChoice> EntryPackChoices { get { return entryPacks.Choices; } }

    /// <summary>Whether the Quantity carries a pack choice beside it.</summary>
    public bool HasEntryPacks { get { return entryPacks.HasPacks; } }

    public PackChoice? SelectedEntryPack
    {
        get { return entryPacks.Selected; }
        set { if (entryPacks.TrySelect(value)) { Notify(nameof(SelectedEntryPack)); } }
    }

    public string EntryPackLabel { get { return Localiser.Text(PurchaseOrdersStringKeys.ColumnUnit); } }

    public string EntryPackName
    {
        get { return Localiser.Text(PurchasePackStringKeys.UnitName, new Dictionary<string, string> { ["product"] = entryPick?.Name ?? string.Empty }); }
    }

    /// <summary>The Cost box's trailing-cue value.</summary>
    public MoneyAffix CostAffix { get { return MoneyAffix.From(Formatter); } }

    /// <summary>Hold the picked product in the entry fields until it is added, and start reading its packs.
    /// The code <paramref name="typed"/> that the pick matched exactly may be a pack's own barcode.</summary>
    public void ChooseEntry(TalroVia.Application.Catalog.ProductPick pick, string typed = "")
    {
        ArgumentNullException.ThrowIfNull(pick);
        entryPick = pick;
        entryCode = typed.Trim();
        Notify(nameof(EntryPick));
        Notify(nameof(EntryUnit));
        entryPacks.Begin(pick.Uid);
    }

    /// <summary>The read of the pack choices the picked item is bought in.</summary>
    public Task EntryPacksLoaded { get { return entryPacks.Loading; } }

    /// <summary>The pack choices a product or catalog item is bought in, and whether the item pins its unit.</summary>
    private (IReadOnlyList<PackChoice> Choices, bool PinsItsUnit) ReadEntryPackChoices(Guid productUid)
    {
        var stocked = services.Products.Find(productUid);
        if (stocked is { } product)
        {
            if (product.HasVariants || services.Packs is null)
            {
                return (Array.Empty<PackChoice>(), false);
            }
            // A product missing from the pack read gets no pack set and keeps just its own unit.
            services.Packs([productUid]).TryGetValue(productUid, out var packSet);
            return (PackEntry.ChoicesOf(product.BaseUnit, product.ProductUnit, packSet, default), false);
        }
        var item = services.Library?.Find(productUid);
        // A catalog family has no packs of its own; its variants are added instead.
        return item is not null && !item.IsFamily
            ? (PackEntry.ChoicesOf(item.BaseUnit, item.OwnUnit, LibraryLines.PacksOf(item), default), true)
            : (Array.Empty<PackChoice>(), false);
    }

    /// <summary>Repaint what the pack choices fill — the choices, the selection, the name beside the box, the unit word.</summary>
    private void NotifyEntryPacks()
    {
        Notify(nameof(EntryPackChoices));
        Notify(nameof(HasEntryPacks));
        Notify(nameof(SelectedEntryPack));
        Notify(nameof(EntryPackName));
        Notify(nameof(EntryUnit));
    }

    /// <summary>Say that nothing matches what the owner typed.</summary>
    public void EntryNotFound(string text)
    {
        SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.FoundNone,
            new Dictionary<string, string> { ["text"] = text ?? string.Empty }));
    }

    /// <summary>Add the picked (or scanned) product as a row, then clear the entry fields.</summary>
    public async System.Threading.Tasks.Task<bool> AddEntryAsync(CancellationToken cancellationToken = default)
    {
        var pick = entryPick;
        if (pick is null)
        {
            // A bare Enter with nothing to add — the owner scans the barcode or picks the product first.
            SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.EntryPickFirst));
            return false;
        }
        // An exact code may be a printed pack code: it adds the product in that pack's unit.
        if (pick.IsExactCode && entryCode.Length > 0 && services.ScanPack is not null)
        {
            var packScan = await services.ScanPack(entryCode, cancellationToken);
            if (packScan is not null)
            {
                // An archived pack, or one not bought, is refused rather than added in the
                // product's own unit.
                if (packScan.IsArchived || !packScan.IsBought)
                {
                    SetRefusal(Localiser.Text(packScan.IsArchived ? PurchasePackStringKeys.ScanArchived : PurchasePackStringKeys.ScanNotBought));
                    return false;
                }
                var added = await AddProductAsync(packScan.ProductUid, packScan.ProductName, packScan.Sku, null, cancellationToken,
                    packScan.UnitCode, unitDefined: true, fromEntry: true, enteredQuantity: entryQuantity.Trim(), enteredCost: entryCost.Trim());
                // The entry fields are cleared only when a row was added, so a refusal leaves what
                // was typed.
                if (added) { ResetEntry(); }
                return added;
            }
        }
        var addedRow = await AddProductAsync(pick.Uid, pick.Name, pick.Code, null, cancellationToken,
            fromEntry: true, enteredQuantity: entryQuantity.Trim(), enteredCost: entryCost.Trim(), entryChoice: entryPacks.Selected);
        if (addedRow) { ResetEntry(); }
        return addedRow;
    }

    private void ResetEntry()
    {
        entryPick = null;
        entryQuantity = string.Empty;
        entryCost = string.Empty;
        entryPacks.Clear();
        Notify(nameof(EntryPick));
        Notify(nameof(EntryUnit));
        Notify(nameof(EntryQuantity));
        Notify(nameof(EntryCost));
    }

    public ObservableCollection<PurchaseFoundProduct> Found { get; }

    public bool HasFound { get { return Found.Count > 0; } }

    /// <summary>Whether the order can be topped up with what is running low.</summary>
    public bool CanAddLow
    {
        get { return services.AddWhatIsLow is not null && CanWrite; }
    }

    public string LinesCountText { get { return Formatter.Count(Lines.Count); } }

    /// <summary>The total quantity — empty when the lines are in different units.</summary>
    public string PiecesText
    {
        get { return PiecesOf(Typed()); }
    }

    public bool HasPieces { get { return PiecesText.Length > 0; } }

    public string TotalText
    {
        get { return Formatter.Amount(TotalOf(Typed())); }
    }

    /// <summary>Whether the order will wait for someone to approve it before it is sent.</summary>
    public bool NeedsApproval
    {
        get
        {
            // With no supplier chosen the order never counts as needing approval, so a requisition
            // shows no approval chip and Send is the primary action.
            return HasSupplier
                && PurchaseOrderThreshold.NeedsApproval(TotalOf(Typed()), services.ApprovalThreshold(),
                    approved: isApproved, unpricedLines: UnpricedCount);
        }
    }

    /// <summary>
    /// Whether approval is needed for unpriced purchases, even if the order is (so far) below the threshold.
    /// </summary>
    /// <remarks>
    /// The approval tile says so separately: "unpriced" needs sentences all their own.
    /// </remarks>
    public bool NeedsApprovalForUnpriced
    {
        get
        {
            return HasSupplier && PurchaseOrderThreshold.NeededBecauseUnpriced(
                TotalOf(Typed()), services.ApprovalThreshold(), approved: isApproved, unpricedLines: UnpricedCount);
        }
    }

    /// <summary>Whether the approval chip shows — only once the order has a supplier.</summary>
    public bool ShowsApprovalChip
    {
        get { return HasSupplier; }
    }

    public string ApprovalText
    {
        get
        {
            if (NeedsApprovalForUnpriced)
            {
                return Localiser.Text(PurchaseOrdersStringKeys.ApprovalNeededUnpriced);
            }
            if (NeedsApproval)
            {
                return Localiser.Text(PurchaseOrdersStringKeys.ApprovalNeeded,
                    new Dictionary<string, string> { ["threshold"] = Formatter.Amount(services.ApprovalThreshold()) });
            }
            return Localiser.Text(isApproved ? PurchaseOrdersStringKeys.ApprovalDone : PurchaseOrdersStringKeys.ApprovalNone);
        }
    }

    public StatusTone ApprovalTone
    {
        get
        {
            if (NeedsApproval) return StatusTone.Warn;
            return StatusTone.Positive;
        }
    }

    // ---- the screen shell --------------------------------------------------

    /// <summary>The page's own title: the document number once the order has one, else the new-order title.</summary>
    public string Title
    {
        get
        {
            if (number.Length > 0) return number;
            if (demandMode) return Localiser.Text(PurchaseOrdersStringKeys.NewDemandTitle);
            return Localiser.Text(PurchaseOrdersStringKeys.NewTitle);
        }
    }

    public bool IsShared { get { return isShared; } }

    public bool ShowsPrintAndShare { get { return CanWrite && !NeedsApproval && HasSupplier; } }

    /// <summary>The primary button's label — what one press of it does.</summary>
    public string PrimaryLabel
    {
        get
        {
            if (NeedsApproval) return Localiser.Text(PurchaseOrdersStringKeys.AskApproval);
            if (isShared)
            {
                return Localiser.Text(PurchaseOrdersStringKeys.MarkSent);
            }
            return Localiser.Text(PurchaseOrdersStringKeys.SaveAndSend);
        }
    }

    /// <summary>Whether <b>Approve</b> acts on THIS order — it exists, needs approval, was not created by the current user, who may approve.</summary>
    public bool CanApproveHere
    {
        get
        {
            // The creator may not approve their own order, even with the approve permission; an
            // unsaved order has no creator and cannot be approved here.
            if (NeedsApproval && orderUid.HasValue && createdBy.HasValue
                && createdBy.Value != services.Actors.BeginActionAs().UserUid
                    && services.Permissions.Has(Permissions.PurchaseOrderApprove))
            {
                return true;
            }
            return false;
        }
    }

    public string RequiredText { get { return Localiser.Text(CommonStringKeys.Required); } }

    /// <summary>What is wrong with the supplier — empty while it is not.</summary>
    public string SupplierMessage { get { return supplierMessage; } }

    public string OrderDateMessage { get { return orderDateMessage; } }

    // ---- the header bar and the labels the page draws ----------------------

    /// <summary>The bar's note that there is unsaved work.</summary>
    public string BarLead { get { return HasWork ? Localiser.Text(PurchasesStringKeys.EditorUnsaved) : string.Empty; } }

    public string BackLabel { get; private set; } = string.Empty;

    public string DraftLabel { get; private set; } = string.Empty;

    public string SharedLabel { get; private set; } = string.Empty;

    public string SaveDraftLabel { get; private set; } = string.Empty;

    public string PrintLabel { get; private set; } = string.Empty;

    public string ShareLabel { get; private set; } = string.Empty;

    public string ApproveLabel { get; private set; } = string.Empty;

    public string OrderHeading { get; private set; } = string.Empty;

    public string SupplierLabel { get; private set; } = string.Empty;

    public string SupplierPlaceholder { get; private set; } = string.Empty;

    public string LocationLabel { get; private set; } = string.Empty;

    public string OrderDateLabel { get; private set; } = string.Empty;

    public string ExpectedLabel { get; private set; } = string.Empty;

    public string NoteLabel { get; private set; } = string.Empty;

    public string NoteHint { get; private set; } = string.Empty;

    public string CalendarLabel { get; private set; } = string.Empty;

    public string ProductsHeading { get; private set; } = string.Empty;

    public string ProductsCaption { get; private set; } = string.Empty;

    public string ScanPlaceholder { get; private set; } = string.Empty;

    public string ScanName { get; private set; } = string.Empty;

    public string AddLowLabel { get; private set; } = string.Empty;

    public string LinesEmpty { get; private set; } = string.Empty;

    public string FoundLead { get; private set; } = string.Empty;

    public string ClearLabel { get; private set; } = string.Empty;

    public string AddLineLabel { get; private set; } = string.Empty;

    public string ColumnProduct { get; private set; } = string.Empty;

    public string ColumnInStock { get; private set; } = string.Empty;

    public string ColumnOrdered { get; private set; } = string.Empty;

    public string ColumnQuantity { get; private set; } = string.Empty;

    public string ColumnCost { get; private set; } = string.Empty;

    public string ColumnTotal { get; private set; } = string.Empty;

    public string RemoveLabel { get; private set; } = string.Empty;

    public string SummaryLinesLabel { get; private set; } = string.Empty;

    public string SummaryPiecesLabel { get; private set; } = string.Empty;

    public string SummaryTotalLabel { get; private set; } = string.Empty;

    /// <summary>Reset for an order that does not exist yet, optionally with a supplier already chosen.</summary>
    public void BeginNew(Guid? supplierUid, bool demand = false)
    {
        // An unknown supplier uid is ignored and the field is left empty.
        if (supplierUid.HasValue)
        {
            var chosen = supplierUid.Value;
            if (Suppliers.Any(choice => choice.Uid == chosen))
            {
                selectedSupplier = Suppliers.First(choice => choice.Uid == chosen);
                supplierTerms = TermsOf(chosen);
            }
        }
        demandMode = demand;
        // Setting the fields here is not typing by the owner, so the page starts clean.
        isDirty = false;
        Refresh();
        _ = RefreshFactsAsync();
    }

    /// <summary>Fill the page from a saved order.</summary>
    public async Task BeginEditAsync(PurchaseOrderDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);

        orderUid = detail.OrderUid;
        number = detail.DocumentNumber;
        createdBy = detail.Created.UserUid;
        isApproved = detail.Approved is not null;
        isShared = detail.Shared is not null;
        orderDate = detail.OrderDate;
        expectedOn = detail.ExpectedDate;
        note = detail.Note;
        demandMode = detail.IsDemandList;

        // A requisition has no supplier chosen yet.
        if (!detail.IsDemandList)
        {
            // A supplier not among the listed ones (for example archived) is added to the list so
            // the saved order can show it.
            if (!Suppliers.Any(choice => choice.Uid == detail.SupplierUid))
            {
                Suppliers.Add(new CategoryChoiceViewModel(detail.SupplierUid, detail.SupplierName));
                RebuildSupplierOptions();
            }
            selectedSupplier = Suppliers.First(choice => choice.Uid == detail.SupplierUid);
            supplierTerms = TermsOf(detail.SupplierUid);
        }
        else
        {
            selectedSupplier = null;
            supplierTerms = string.Empty;
        }

        // An unknown location keeps the current choice rather than leaving the field empty.
        selectedLocation = Locations.FirstOrDefault(choice => choice.Uid == detail.LocationUid)
            ?? selectedLocation;

        Lines.Clear();
        // Packs and products are read once per distinct product, on a worker thread, rather than
        // once per line.
        var uids = detail.Lines.Select(line => line.ProductUid).Distinct().ToArray();
        var (packSets, stockedProducts) = await Task.Run(() =>
        {
            var sets = services.Packs?.Invoke(uids)
                ?? new Dictionary<Guid, ReceiptPackSet>();
            var products = uids.ToDictionary(uid => uid, uid => services.Products.Find(uid));
            return (sets, products);
        });
        foreach (var line in detail.Lines)
        {
            stockedProducts.TryGetValue(line.ProductUid, out var product);
            packSets.TryGetValue(line.ProductUid, out var packSet);
            Lines.Add(new PurchaseOrderLineViewModel(Localiser, Formatter, services.Currency, line.ProductUid,
                line.ProductName, string.Empty, line.Ordered.Unit,
                new Quantity?(line.Ordered), line.UnitCost, showsCost,
                null, OnLineChanged, packSet, product?.ProductUnit, line.Pack ?? WrittenPack.None, line.LineTotal,
                productCost: product?.DefaultPurchaseCost));
        }
        // Loading sets values through the lines, which mark the screen dirty; it is cleared after
        // so a freshly opened order has no unsaved work.
        isDirty = false;
        Refresh();
        await RefreshFactsAsync();
    }

    /// <summary>Read what the scan gun got and either add it or offer what it meant.</summary>
    /// <remarks>
    /// One match is added and the gun can carry on. None at all is said, and more
    /// than one is <b>listed, not guessed</b>.
    /// </remarks>
    public async Task ScanAsync(CancellationToken cancellationToken = default)
    {
        // The list of earlier matches is cleared even for an empty scan, so old matches never stay
        // beside new text.
        var text = scanText.Trim();

        Found.Clear();
        Notify(nameof(HasFound));

        if (text.Length == 0)
        {
            return;
        }

        // Each scan bumps the generation; an answer that comes back after a newer scan has started
        // sees a different number and is dropped, so a slow lookup never adds a stale product.
        var generation = ++searchGeneration;

        // A printed pack code resolves to that pack, carrying its unit; anything else
        // falls through to the product find below.
        if (services.ScanPack is not null)
        {
            var pack = await services.ScanPack(text, cancellationToken);
            if (pack is not null)
            {
                // The pack lookup is awaited, so a later scan may have begun meanwhile; this
                // result then belongs to an older scan and is thrown away.
                if (generation != searchGeneration)
                {
                    return;
                }
                if (pack.IsArchived || !pack.IsBought)
                {
                    SetRefusal(Localiser.Text(pack.IsArchived
                        ? PurchasePackStringKeys.ScanArchived
                        : PurchasePackStringKeys.ScanNotBought));
                    return;
                }
                // The scan text is cleared before the add so the next scan starts empty even while
                // this one finishes.
                scanText = string.Empty;
                await AddProductAsync(pack.ProductUid, pack.ProductName, pack.Sku, null, cancellationToken, pack.UnitCode, unitDefined: true);
                return;
            }
        }

        var matches = await services.FindProducts(text, cancellationToken);

        // The same generation check as for packs: only the latest scan may add, list or refuse.
        if (generation != searchGeneration)
        {
            return;
        }

        // Archived products are left out, unless the code is shared by several forms.
        var live = matches.Where(hit => hit.GtinFormsAmbiguous || hit.State != ProductState.Archived).ToList();

        // A single exact code match is the product that was scanned.
        var verbatim = live.Count(hit => hit.MatchTier == SearchMatchTier.Exact) == 1
            ? live.First(hit => hit.MatchTier == SearchMatchTier.Exact)
            : default(ProductHit?);

        if (live.Count == 0)
        {
            SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.FoundNone,
                new Dictionary<string, string> { ["text"] = text }));
        }
        else if ((live.Count == 1 && !live[0].GtinFormsAmbiguous) || verbatim.HasValue)
        {
            var chosen = verbatim ?? live[0];
            scanText = string.Empty;
            // A code match fixes the unit, so a repeat scan of it merges only with a row already
            // in that same pack.
            await AddProductAsync(chosen.Uid, chosen.Name, chosen.Sku, null, cancellationToken, unitDefined: verbatim.HasValue);
        }
        else
        {
            foreach (var product in live)
            {
                Found.Add(new PurchaseFoundProduct(product.Uid, product.Name, product.Sku));
            }
            ClearMessages();
            Notify(nameof(HasFound));
        }
    }

    /// <summary>Put one of the listed products on the order and clear the list.</summary>
    public async Task AddFoundAsync(PurchaseFoundProduct product, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(product);
        Found.Clear();
        scanText = string.Empty;
        Notify(nameof(HasFound));
        await AddProductAsync(product.Uid, product.Name, product.Detail, null, cancellationToken);
    }

    public void Remove(IProductLineRow row)
    {
        if (Lines.Remove(row))
        {
            MarkDirty();
            OnLineChanged();
        }
    }

    /// <summary>Order what is running low for the chosen supplier.</summary>
    public async Task AddLowAsync(CancellationToken cancellationToken = default)
    {
        var counter = services.AddWhatIsLow;
        if (counter is null)
        {
            return;
        }
        if (!selectedSupplier.HasValue || selectedSupplier.Value.Uid is null)
        {
            SaySupplierFirst();
            return;
        }
        var supplier = selectedSupplier.Value.Uid.Value;

        var suggestions = await counter(supplier, cancellationToken);
        var added = 0;
        foreach (var suggestion in suggestions)
        {
            // A product already on the order is left as it is.
            var exists = Lines.OfType<PurchaseOrderLineViewModel>().Any(line => line.ProductUid == suggestion.ProductUid);
            if (exists)
            {
                continue;
            }
            var isAdded = await AddProductAsync(suggestion.ProductUid, suggestion.Name, suggestion.Sku,
                suggestion.Quantity, cancellationToken);
            if (isAdded)
            {
                added += 1;
            }
        }
        if (added == 0)
        {
            SetNotice(Localiser.Text(PurchaseOrdersStringKeys.LowNone));
        }
        else
        {
            SetNotice(Localiser.Plural(PurchaseOrdersStringKeys.LowAdded, added,
                new Dictionary<string, string> { ["count"] = Formatter.Count(added) }));
        }
    }

    /// <summary>Save the order as it is — a draft, stock untouched.</summary>
    public async Task<PurchaseOrderOutcome?> SaveDraftAsync(CancellationToken cancellationToken = default)
    {
        // The busy flag stops a second save from starting while one is running, whether it comes
        // from Save, Send or a double press.
        if (!CanWrite || isBusy)
        {
            // a busy page does not save — and nor can this device write
            return null;
        }
        ClearMessages();

        var draft = BuildDraft();
        if (draft is null)
        {
            return null;
        }
        isBusy = true;
        Notify(nameof(IsBusy));
        try
        {
            // A catalog pick must exist as a product before the order names one. Make the picked items into products first, then save the order against what they became.
            if (HasLibraryLines)
            {
                // Library items become products before the order is saved; if any fails nothing is
                // saved, though items made before the failure stay made.
                var made = await MakeLibraryProductsAsync(cancellationToken);
                if (!made)
                {
                    return null;
                }
                // The draft is built again because BecomeProduct changed the library lines' uids;
                // the first draft still names catalog items.
                draft = BuildDraft();
                if (draft is null)
                {
                    return null;
                }
            }
            var actor = services.Actors.BeginActionAs();
            var saved = await services.Purchasing.SaveDraft.InvokeAsync(actor, draft, cancellationToken);
            if (saved.Verdict != GuardVerdict.Executed || !saved.Result.Applied)
            {
                // The refused line is named in the sentence and shows it too.
                int? refused = saved.Verdict == GuardVerdict.Executed ? saved.Result.RefusedLine : null;
                // RefusedLine is taken as an index into Lines; it is bounds-checked because the
                // guard's list and the screen's can differ, and an index out of range simply names
                // no product.
                var refusedProduct = refused is int index && index >= 0 && index < Lines.Count
                    ? Lines[index].ProductName : string.Empty;
                var sentence = saved.Verdict == GuardVerdict.Executed
                    ? PurchaseOrdersText.Verdict(Localiser, saved.Result.Verdict, refusedProduct)
                    : PurchaseOrdersText.GuardRefusal(Localiser, saved.Verdict);
                if (refused is int at && at >= 0 && at < Lines.Count && Lines[at] is PurchaseOrderLineViewModel refusedLine)
                {
                    refusedLine.SetProblem(sentence);
                }
                SetFailure(sentence);
                return null;
            }
            // The order's uid is kept, so the next save of this screen updates the same order
            // rather than making a new one.
            orderUid = saved.Result.OrderUid;
            number = saved.Result.DocumentNumber;
            isDirty = false;

            // Approval, sharing and creator are read back from the stored order because the save
            // result does not carry them; a refused read leaves the old values in place.
            var read = await services.Purchasing.Order.InvokeAsync(actor,
                new PurchaseOrderReference(saved.Result.OrderUid), cancellationToken);
            if (read.Verdict == GuardVerdict.Executed && read.Result is not null)
            {
                isApproved = read.Result.Approved is not null;
                isShared = read.Result.Shared is not null;
                createdBy = read.Result.Created.UserUid;
            }
            return saved.Result;
        }
        finally
        {
            // Busy is cleared and the screen refreshed on every path, including the early returns
            // and exceptions above.
            isBusy = false;
            Refresh();
        }
    }

    /// <summary>Save and stay.</summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        var outcome = await SaveDraftAsync(cancellationToken);
        if (outcome is { } saved)
        {
            SetNotice(Localiser.Text(PurchaseOrdersStringKeys.Saved,
                new Dictionary<string, string> { ["number"] = saved.DocumentNumber }));
        }
    }

    /// <summary>Save the order and send it to the supplier, asking for approval when the order needs it.</summary>
    /// <returns>True when the order was sent.</returns>
    public async Task<bool> SendAsync(CancellationToken cancellationToken = default)
    {
        if (!selectedSupplier.HasValue || selectedSupplier.Value.Uid is null)
        {
            // An order cannot be sent without a supplier.
            supplierMessage = Localiser.Text(PurchaseOrdersStringKeys.DemandSupplierToSend);
            Notify(nameof(SupplierMessage));
            return false;
        }
        // Save first — a draft that cannot be saved has already said why.
        var draft = await SaveDraftAsync(cancellationToken);
        if (draft is not { } saved)
        {
            return false;
        }
        var actor = services.Actors.BeginActionAs();
        var outcome = await services.Purchasing.Send.InvokeAsync(actor,
            new SendPurchaseOrder(saved.OrderUid), cancellationToken);

        // Only a NeedsApproval verdict leads to asking; any other refusal falls through to the
        // failure below.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == PurchaseOrderVerdict.ApprovalRequired)
        {
            var unpriced = UnpricedCount;
            // Decides whether the prompt mentions the unpriced count; approved is false because
            // the send itself just said approval is still needed.
            var needsApproval = PurchaseOrderThreshold.NeededBecauseUnpriced(saved.Total,
                services.ApprovalThreshold(), approved: false, unpricedLines: unpriced);
            var values = new Dictionary<string, string>
            {
                ["document"] = saved.DocumentNumber,
                ["supplier"] = selectedSupplier?.Name ?? string.Empty,
                ["value"] = Formatter.Amount(saved.Total),
            };
            if (needsApproval)
            {
                values["unpriced"] = Formatter.Count(unpriced);
            }

            // Someone who may approve is asked, rather than the user at this screen.
            var decision = PurchaseOrderApprovals.For(saved.Total, saved.DocumentNumber);
            decision = decision with { PromptValues = values };
            var verdict = await services.Approvals.RequestAsync(actor, decision, cancellationToken);
            // Proceeding needs a named approver; without one the second send could not say who
            // approved.
            if (!verdict.MayProceed || verdict.ApproverUid is null)
            {
                SetFailure(PurchaseOrdersText.ApprovalRefusal(Localiser, verdict.Verdict,
                    saved.DocumentNumber));
                Refresh();
                return false;
            }

            // Send again, naming the approver.
            outcome = await services.Purchasing.Send.InvokeAsync(
                actor, new SendPurchaseOrder(saved.OrderUid, verdict.ApproverUid), cancellationToken);
        }

        if (outcome.Verdict != GuardVerdict.Executed || !outcome.Result.Applied)
        {
            var sentence = outcome.Verdict == GuardVerdict.Executed
                ? PurchaseOrdersText.Verdict(Localiser, outcome.Result.Verdict, string.Empty)
                : PurchaseOrdersText.GuardRefusal(Localiser, outcome.Verdict);
            SetFailure(sentence);
            return false;
        }
        // Raised only when the send finally went through, with the order uid and number the save
        // returned.
        Sent?.Invoke(this, (saved.OrderUid, saved.DocumentNumber));
        return true;
    }

    /// <summary>Approve this order as the current user.</summary>
    public async Task ApproveAsync(CancellationToken cancellationToken = default)
    {
        if (orderUid is not { } uid)
        {
            return;
        }
        ClearMessages();
        var outcome = await services.Purchasing.Approve
            .InvokeAsync(services.Actors.BeginActionAs(), new PurchaseOrderReference(uid),
                cancellationToken);
        if (outcome.Verdict != GuardVerdict.Executed || !outcome.Result.Applied)
        {
            SetFailure(outcome.Verdict == GuardVerdict.Executed
                ? PurchaseOrdersText.Verdict(Localiser, outcome.Result.Verdict, string.Empty)
                : PurchaseOrdersText.GuardRefusal(Localiser, outcome.Verdict));
            return;
        }
        isApproved = true;
        SetNotice(Localiser.Text(PurchaseOrdersStringKeys.Approved,
            new Dictionary<string, string> { ["number"] = number }));
        Refresh();
    }

    /// <summary>Note that the document has now been shared out.</summary>
    public void NoteShared()
    {
        isShared = true;
        Refresh();
    }

    /// <summary>Say a plain notice — for the writes the page runs outside Save and Send.</summary>
    public void SayNotice(string sentence) { SetNotice(sentence); }

    public void SayRefusal(string sentence) { SetFailure(sentence); }

    // ---- the words, and strings the screen draws ----------------------------

    protected override void Resolve()
    {
        BackLabel = Localiser.Text(PurchaseOrdersStringKeys.Back);
        DraftLabel = Localiser.Text(PurchaseOrdersStringKeys.StatusDraft);
        SharedLabel = Localiser.Text(PurchaseOrdersStringKeys.StatusShared);
        SaveDraftLabel = Localiser.Text(PurchaseOrdersStringKeys.SaveDraft);
        PrintLabel = Localiser.Text(PurchaseOrdersStringKeys.Print);
        ShareLabel = Localiser.Text(PurchaseOrdersStringKeys.Share);
        ApproveLabel = Localiser.Text(PurchaseOrdersStringKeys.Approve);
        OrderHeading = Localiser.Text(PurchaseOrdersStringKeys.OrderHeading);
        SupplierLabel = Localiser.Text(PurchaseOrdersStringKeys.SupplierLabel);
        SupplierPlaceholder = Localiser.Text(PurchaseOrdersStringKeys.SupplierPlaceholder);
        LocationLabel = Localiser.Text(PurchaseOrdersStringKeys.LocationLabel);
        OrderDateLabel = Localiser.Text(PurchaseOrdersStringKeys.OrderDateLabel);
        ExpectedLabel = Localiser.Text(PurchaseOrdersStringKeys.ExpectedLabel);
        NoteLabel = Localiser.Text(PurchaseOrdersStringKeys.NoteLabel);
        NoteHint = Localiser.Text(PurchaseOrdersStringKeys.NoteHint);
        CalendarLabel = Localiser.Text(PurchaseOrdersStringKeys.Calendar);
        ProductsHeading = Localiser.Text(PurchaseOrdersStringKeys.ProductsHeading);
        ProductsCaption = showsCost ? Localiser.Text(PurchaseOrdersStringKeys.ProductsCaption) : string.Empty;
        ScanPlaceholder = Localiser.Text(PurchaseOrdersStringKeys.ScanPlaceholder);
        ScanName = Localiser.Text(PurchaseOrdersStringKeys.ScanName);
        AddLowLabel = Localiser.Text(PurchaseOrdersStringKeys.AddLow);
        LinesEmpty = Localiser.Text(PurchaseOrdersStringKeys.LinesEmpty);
        FoundLead = Localiser.Text(PurchaseOrdersStringKeys.FoundLead);
        ClearLabel = Localiser.Text(PurchaseOrdersStringKeys.SearchClear);
        AddLineLabel = Localiser.Text(PurchaseOrdersStringKeys.AddLine);
        ColumnProduct = Localiser.Text(PurchaseOrdersStringKeys.ColumnProduct);
        ColumnInStock = Localiser.Text(PurchaseOrdersStringKeys.ColumnInStock);
        ColumnOrdered = Localiser.Text(PurchaseOrdersStringKeys.ColumnOrdered);
        ColumnQuantity = Localiser.Text(PurchaseOrdersStringKeys.ColumnQuantity);
        ColumnCost = Localiser.Text(PurchaseOrdersStringKeys.ColumnCost);
        ColumnTotal = Localiser.Text(PurchaseOrdersStringKeys.ColumnLineTotal);
        RemoveLabel = Localiser.Text(PurchaseOrdersStringKeys.Remove);
        SummaryLinesLabel = Localiser.Text(PurchaseOrdersStringKeys.SummaryLines);
        SummaryPiecesLabel = Localiser.Text(PurchaseOrdersStringKeys.SummaryPieces);
        SummaryTotalLabel = Localiser.Text(PurchaseOrdersStringKeys.SummaryTotal);
        AddCostsLabel = Localiser.Text(PurchaseOrdersStringKeys.AddCosts);
        EmptyLines.Refresh();
    }

    private string TermsOf(Guid? supplierUid)
    {
        if (!services.ShowsOwed || supplierUid is not { } uid)
        {
            return string.Empty;
        }
        var read = services.Suppliers.Find(uid);
        if (read is null)
        {
            return string.Empty;
        }
        return read.PaymentTermsDays > 0
            ? Localiser.Plural(PurchaseOrdersStringKeys.SupplierTerms, read.PaymentTermsDays,
                new Dictionary<string, string> { ["days"] = Formatter.Count(read.PaymentTermsDays) })
            : Localiser.Text(PurchaseOrdersStringKeys.SupplierTermsNow);
    }

    /// <summary>
    /// A line that does not read cleanly is skipped, so totals and the approval check leave out
    /// half-typed rows and never fail on them.
    /// </summary>
    private IReadOnlyList<PurchaseOrderLine> Typed()
    {
        var collected = new List<PurchaseOrderLine>();
        // Only the lines that read cleanly count towards the totals.
        collected.AddRange(Lines.OfType<PurchaseOrderLineViewModel>()
            .Select(line => line.TryRead(out var reading) ? reading : default(PurchaseOrderLine?))
            .OfType<PurchaseOrderLine>());
        return new ReadOnlyCollection<PurchaseOrderLine>(collected);
    }

    private Money TotalOf(IReadOnlyList<PurchaseOrderLine> lines)
    {
        var total = Money.Zero(services.Currency);
        foreach (var line in lines)
        {
            // Lines are summed in the services' currency; a priced line of 3 at 2.50 adds 7.50.
            total += line.CountedTotal(services.Currency);
        }
        return total;
    }

    /// <summary>The order's own lines added together — one number across all of them; blank when the lines disagree on the unit.</summary>
    private string PiecesOf(IReadOnlyList<PurchaseOrderLine> lines)
    {
        if (lines.Count == 0)
        {
            return string.Empty;
        }
        // Quantities are added only when every line is in the first line's unit; 2 boxes and 5
        // pieces give a blank rather than 7.
        var unit = lines[0].Quantity.Unit;
        if (lines.Any(line => !line.Quantity.Unit.Equals(unit)))
        {
            return string.Empty;
        }
        var count = Quantity.Zero(unit);
        foreach (var line in lines)
        {
            count += line.Quantity;
        }
        return Formatter.QuantityPlain(PackEntry.InOwnUnit(count, Lines.OfType<PurchaseOrderLineViewModel>().Select(static line => line.SelectedPackChoice is { IsOwn: true } own ? own.EntryUnit : null)));
    }

    private PurchaseOrderDraft? BuildDraft()
    {
        // A missing supplier goes into the draft as Guid.Empty; a requisition is saved that way.
        var supplier = selectedSupplier?.Uid ?? Guid.Empty;
        // A requisition (no supplier to choose yet) is a valid order: the supplier is optional.
        if (Lines.Count == 0)
        {
            SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.VerdictNoLines));
            return null;
        }
        // An order date is required; the message shows beside the date field rather than as a
        // notice.
        if (orderDate is not { } date)
        {
            orderDateMessage = Localiser.Text(PurchaseOrdersStringKeys.VerdictExpected);
            Notify(nameof(OrderDateMessage));
            return null;
        }
        // A row with a product on it and no Quantity is a row someone started and did
        // not finish — refused before anything is written.
        var needsWholeCount = Lines.OfType<PurchaseOrderLineViewModel>().Where(line => line.HasNoQuantity).ToArray();
        // Unfinished rows are refused before the per-line read, so they get the quantity message
        // even if their cost is also bad.
        if (needsWholeCount.Length > 0)
        {
            foreach (var line in needsWholeCount)
            {
                line.SetProblem(Localiser.Text(PurchaseOrdersStringKeys.ProblemQuantity));
            }
            EmptyLines.Show(needsWholeCount.Length,
                needsWholeCount.Count(line => line.CameWithMainProduct));
            return null;
        }
        EmptyLines.Hide();

        var typed = new List<PurchaseOrderLine>();
        var resolved = true;
        foreach (var line in Lines.OfType<PurchaseOrderLineViewModel>())
        {
            if (line.TryRead(out var reading))
            {
                typed.Add(reading);
                continue;
            }
            resolved = false;
            line.SetProblem(Localiser.Text(
                line.TypedQuantity is null
                    ? PurchaseOrdersStringKeys.ProblemQuantity
                    : PurchaseOrdersStringKeys.ProblemCost));
        }
        if (!resolved)
        {
            return null;
        }

        // The chosen location, or the register's own when none is chosen.
        var location = selectedLocation?.Uid ?? services.LocationUid();
        // The same client key goes with every save from this screen, so a repeated save is
        // recognisable as the same editing session.
        return new PurchaseOrderDraft(clientKey, orderUid, supplier, location, date, expectedOn,
            note.Trim(), typed);
    }

    /// <summary>Start adding every active variant of a main product as its own line.</summary>
    private void FanOutMainProduct(Guid parentUid, string parentName, string? enteredQuantity, string? enteredCost,
        CancellationToken cancellationToken, ref Task<bool>? running)
    {
        // The task is handed back by ref and awaited by the caller, so a refusal for a typed
        // quantity still returns false.
        running = AddEveryVariantAsync(parentUid, parentName, enteredQuantity, enteredCost, cancellationToken);
    }

    /// <summary>Add every variant of a library family as its own line.</summary>
    private void FanOutLibraryFamily(LibraryPick head, string? enteredQuantity, string? enteredCost, ref bool added)
    {
        added = AddLibraryFamily(head, enteredQuantity, enteredCost);
    }

    /// <summary>Add one product as a line and remember its cost and unit.</summary>
    /// <param name="suggested">
    /// The quantity a line starts at before anyone types one — the low-stock
    /// counter's topping-up. <i>null</i> leaves the quantity blank.
    /// </param>
    /// <param name="unitCode">
    /// The exact pack the pick resolved to, or <i>null</i> when the pick carried no pack.
    /// </param>
    private async Task<bool> AddProductAsync(Guid productUid, string name, string? sku, Quantity? suggested,
        CancellationToken cancellationToken, string? unitCode = null, bool unitDefined = false,
        bool fromEntry = false, string? enteredQuantity = null, string? enteredCost = null,
        PackChoice? entryChoice = null)
    {
        var supplier = selectedSupplier?.Uid ?? Guid.Empty;
        if (fromEntry)
        {
            // The entry fields add a product once; its row is where it is changed.
            var onOrder = Lines.OfType<PurchaseOrderLineViewModel>().FirstOrDefault(line => line.ProductUid == productUid);
            if (onOrder is not null)
            {
                SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.AlreadyOnOrder,
                    new Dictionary<string, string> { ["product"] = onOrder.ProductName }));
                return false;
            }
        }
        // A repeat scan of a product already on the order counts one more on its row.
        var existing = Lines.OfType<PurchaseOrderLineViewModel>().FirstOrDefault(line => line.ProductUid == productUid
            && (!unitDefined || string.Equals(line.SelectedPackChoice?.UnitCode, unitCode, StringComparison.Ordinal)));
        if (existing is not null)
        {
            // A row with no quantity yet is left blank rather than counted up, and the call still
            // reports false since no row was added.
            if (existing.TypedQuantity.HasValue)
            {
                existing.AddOne();
            }
            return false;
        }

        // A product this device stocks first; otherwise the catalog item of that uid.
        StockedProduct? stocked = services.Products.Find(productUid);
        // The catalog is asked only when this device has no product of that uid, and on a worker
        // thread since the find may be slow.
        var library = stocked is null && services.Library is not null
            ? await Task.Run(() => services.Library.Find(productUid), cancellationToken)
            : null;
        if (library is not null)
        {
            return AddLibraryItem(library, enteredQuantity, enteredCost, entryChoice);
        }
        // A product that exists but is not saleable is refused the same way as one not found.
        if (stocked is not { } product || product.Type != ProductType.Stocked)
        {
            SetRefusal(Localiser.Text(PurchaseOrdersStringKeys.ProblemNotStocked));
            return false;
        }

        // A main product has no line of its own — its active variants each become one.
        if (product.HasVariants && services.ParentVariants is not null)
        {
            Task<bool>? variants = null;
            FanOutMainProduct(productUid, name, enteredQuantity, enteredCost, cancellationToken, ref variants);
            if (variants is not null)
            {
                return await variants;
            }
        }
        var facts = await ReadFactsAsync(supplier, [productUid], cancellationToken);
        var fact = facts?.Count > 0 ? facts[0] : null;
        // A requisition starts its lines with no cost; otherwise the supplier's suggested cost
        // wins over the product's default.
        var cost = !demandMode
            ? fact?.SuggestedCost ?? PackEntry.PerBase(product.DefaultPurchaseCost, PackEntry.OwnFactor(product.ProductUnit))
            : null;

        // The product's packs, read on a worker thread before the line is created,
        // so the line is born with its choices.
        var readPacks = services.Packs;
        var packSets = readPacks is not null
            ? await Task.Run(() => readPacks(new[] { productUid }), cancellationToken)
            : new Dictionary<Guid, ReceiptPackSet>();
        packSets.TryGetValue(productUid, out var packSet);
        var line = new PurchaseOrderLineViewModel(Localiser, Formatter, services.Currency, productUid,
            name, sku, product.BaseUnit, suggested, cost, showsCost, fact, OnLineChanged, packSet,
            product.ProductUnit, productCost: product.DefaultPurchaseCost);
        // Typed entry values are read against the product's own unit unless a pack was chosen.
        var hadEntry = !string.IsNullOrEmpty(enteredQuantity) || !string.IsNullOrEmpty(enteredCost);
        // The pack is chosen by precedence: a scanned pack code first, then the pack picked in the
        // entry fields, then the product's own unit when anything was typed, else the product's
        // starting pack. PackChoices[0] is the fallback each time, so the list is taken never to
        // be empty.
        var entry = unitDefined
            ? line.PackChoices.FirstOrDefault(
                choice => !choice.IsOwn && string.Equals(choice.UnitCode, unitCode, StringComparison.Ordinal))
                ?? line.PackChoices[0]
            : entryChoice is not null
                ? PackEntry.FindChoice(line.PackChoices, entryChoice.UnitCode, entryChoice.RootFactor)
                    ?? line.PackChoices[0]
                : hadEntry ? line.PackChoices[0] : PackEntry.StartingChoice(line.PackChoices);
        if (!entry.IsOwn)
        {
            // A suggested quantity that is not a whole number of packs keeps the product's own unit.
            decimal? count = null;
            var fits = true;
            if (suggested is { } wanted)
            {
                // A suggestion of 24 pieces with a pack of 6 gives 4 packs; with a pack of 5 it
                // does not fit, and the line stays in the product's own unit at the suggested
                // count.
                fits = PackedLines.TryExpress(wanted.ToBase().ScaledUnits, entry.RootFactor, out var packs);
                count = packs;
            }
            else if (unitDefined)
            {
                // A scanned pack code with no suggestion starts the row at one pack.
                count = 1m;
            }
            if (fits)
            {
                line.SetPack(entry, count);
            }
        }
        // Typed text is applied after the pack is set, so the quantity is read in the chosen
        // pack's unit.
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            line.Quantity.Text = enteredQuantity!;
        }
        // The typed cost is dropped on a device that hides costs, so no hidden cost is ever
        // written.
        if (showsCost && !string.IsNullOrEmpty(enteredCost))
        {
            line.Cost.Text = enteredCost!;
        }
        Lines.Add(line);
        ClearMessages();
        MarkDirty();
        OnLineChanged();
        return true;
    }

    /// <summary>Add a library item as an order line — or, for a family, each of its variants.</summary>
    private bool AddLibraryItem(LibraryPick item, string? enteredQuantity, string? enteredCost,
        PackChoice? entryChoice = null)
    {
        // A family added directly has no line of its own: its variants are added instead.
        if (item.IsFamily)
        {
            var family = false;
            FanOutLibraryFamily(item, enteredQuantity, enteredCost, ref family);
            return family;
        }
        // A catalog item's line starts with no quantity and no cost.
        var line = NewLibraryLine(item);
        // The pack chosen in the entry fields carries onto the line.
        if (entryChoice is not null)
        {
            // A carried pack only counts when it is not the item's own unit, which the line
            // already starts in.
            var carried = PackEntry.FindChoice(line.PackChoices, entryChoice.UnitCode, entryChoice.RootFactor);
            if (carried is not null && !carried.IsOwn)
            {
                line.SetPack(carried, null);
            }
        }
        else if (string.IsNullOrEmpty(enteredQuantity) && string.IsNullOrEmpty(enteredCost))
        {
            // With nothing typed, the line opens on the item's starting pack.
            var packed = LibraryLines.StartingPack(line.PackChoices, item);
            if (packed is not null)
            {
                line.SetPack(packed, null);
            }
        }
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            line.Quantity.Text = enteredQuantity!;
        }
        if (showsCost && !string.IsNullOrEmpty(enteredCost))
        {
            line.Cost.Text = enteredCost!;
        }
        Lines.Add(line);
        ClearMessages();
        MarkDirty();
        OnLineChanged();
        return true;
    }

    /// <summary>A library item as an order line — its own unit, nothing typed.</summary>
    private PurchaseOrderLineViewModel NewLibraryLine(LibraryPick item)
    {
        var line = new PurchaseOrderLineViewModel(Localiser, Formatter, services.Currency, item.ItemUid,
            item.Name, item.Sku, item.BaseUnit, null, null, showsCost, null, OnLineChanged,
            LibraryLines.PacksOf(item), item.OwnUnit);
        line.MarkLibrary(item);
        return line;
    }

    /// <summary>Make every picked library item among the order's lines into a product. A failure is shown on its line and stops the save.</summary>
    /// <remarks>No library lines → nothing to do.</remarks>
    private async Task<bool> MakeLibraryProductsAsync(CancellationToken cancellationToken)
    {
        var library = services.Library;
        if (library is null)
        {
            return true;
        }
        var pending = Lines.OfType<PurchaseOrderLineViewModel>().Where(line => line.IsLibrary).ToArray();
        if (pending.Length == 0)
        {
            return true;
        }
        // Several lines may hold the same catalog item; it is made once, and each of those lines
        // takes the resulting product.
        var asks = pending.Select(line => line.ToLibraryMakeLine()).DistinctBy(ask => ask.ItemUid).ToArray();
        var answers = await library.MakeAsync(asks, cancellationToken);
        string? firstFailure = null;
        foreach (var line in pending)
        {
            // A line with no answer for its item is marked failed with an empty sentence, so it
            // still stops the save.
            var answer = answers.FirstOrDefault(answer => answer.ItemUid == line.LibraryItem!.ItemUid);
            if (answer?.ProductUid is { } productUid)
            {
                line.BecomeProduct(productUid);
            }
            else
            {
                line.SetProblem(answer?.FailureText ?? string.Empty);
                firstFailure ??= answer?.FailureText ?? string.Empty;
            }
        }
        if (firstFailure is not null)
        {
            SetFailure(firstFailure);
            return false;
        }
        Notify(nameof(HasLibraryLines));
        Notify(nameof(LibraryMakesText));
        // Refresh the library picking in the background so it knows the new products.
        _ = System.Threading.Tasks.Task.Run(library.Refresh, System.Threading.CancellationToken.None);
        return true;
    }


    /// <summary>The notice for lines added with a main product that still have no quantity.</summary>
    public EmptyLinesNotice EmptyLines { get; }

    public event EventHandler<PurchaseOrderLineViewModel>? LineFocusRequested;

    /// <summary>Remove the lines added with a main product that still have no quantity.</summary>
    public int RemoveEmptyLines()
    {
        // Only fan-out lines still without a quantity are removed; a line added on its own is
        // never removed here, even when empty.
        var empty = Lines.OfType<PurchaseOrderLineViewModel>()
            .Where(line => line.CameWithMainProduct && line.HasNoQuantity).ToArray();
        foreach (var line in empty)
        {
            Lines.Remove(line);
        }
        EmptyLines.Hide();
        if (empty.Length > 0)
        {
            OnLineChanged();
            SetNotice(Localiser.Plural(VariantFanOutStringKeys.Removed, empty.Length,
                new Dictionary<string, string> { ["count"] = Formatter.Count(empty.Length) }));
        }
        return empty.Length;
    }

    /// <summary>Every variant of a family's head into the order — each not yet on the order becomes its own line; the family never does.</summary>
    private bool AddLibraryFamily(LibraryPick head, string? enteredQuantity, string? enteredCost)
    {
        // A typed quantity is refused for a whole family before any line is added, so nothing is
        // half-done.
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            // One count typed for a whole family is refused — each item is its own thing.
            SetRefusal(Localiser.Text(VariantFanOutStringKeys.QuantityBeside));
            return false;
        }
        var there = new HashSet<Guid>();
        foreach (var uid in Lines.OfType<PurchaseOrderLineViewModel>().Select(line => line.ProductUid)) { there.Add(uid); }
        // Variants already on the order are skipped, so adding a family twice adds no duplicate
        // lines.
        var fresh = head.Options.Where(option => !there.Contains(option.ItemUid)).ToArray();
        PurchaseOrderLineViewModel? firstLine = null;
        foreach (var option in fresh)
        {
            var line = NewLibraryLine(option);
            if (showsCost && !string.IsNullOrEmpty(enteredCost))
            {
                line.Cost.Text = enteredCost!;
            }
            line.MarkCameWithMainProduct();
            Lines.Add(line);
            firstLine ??= line;
        }
        var outcome = new FanOutOutcome(head.Name, head.Options.Count, fresh.Length,
            head.Options.Count - fresh.Length, 0, Array.Empty<string>());
        notifier.Info(MainProductFanOut.Sentence(Localiser, Formatter, outcome,
            VariantFanOutStringKeys.DocumentOrder));
        // The outcome sentence is shown even when nothing new was added, and in that case the call
        // reports false.
        if (fresh.Length == 0)
        {
            return false;
        }
        ClearMessages();
        MarkDirty();
        OnLineChanged();
        if (firstLine is not null)
        {
            LineFocusRequested?.Invoke(this, firstLine);
        }
        return true;
    }

    private async Task<bool> AddEveryVariantAsync(Guid parentUid, string parentName, string? enteredQuantity,
        string? enteredCost, CancellationToken cancellationToken)
    {
        // A typed quantity is refused before reading variants, so nothing is read or added.
        if (!string.IsNullOrEmpty(enteredQuantity))
        {
            // One count typed into a main product cannot be every variant's count.
            SetRefusal(Localiser.Text(VariantFanOutStringKeys.QuantityBeside));
            return false;
        }
        var supplier = selectedSupplier?.Uid ?? Guid.Empty;
        var set = await MainProductFanOut.ReadAsync(services.ParentVariants, parentUid, cancellationToken);
        var active = set?.Active ?? Array.Empty<ParentVariant>();
        var productName = set?.ParentName is { Length: > 0 } read ? read : parentName;
        // This order's own lines: a variant already on a line would double the order.
        var there = new HashSet<Guid>();
        foreach (var uid in Lines.OfType<PurchaseOrderLineViewModel>().Select(line => line.ProductUid)) { there.Add(uid); }
        // Variants already on the order are skipped; the outcome counts them as already there.
        var fresh = active.Where(variant => !there.Contains(variant.Uid)).ToArray();
        var uids = fresh.Select(variant => variant.Uid).ToArray();
        // Both bulk reads on a worker thread, once for every variant.
        var (stocked, sets) = await Task.Run(() =>
        {
            var all = new Dictionary<Guid, StockedProduct>();
            foreach (var uid in uids)
            {
                if (services.Products.Find(uid) is { } found)
                {
                    all[uid] = found;
                }
            }
            // Packs are not read for an empty variant list.
            var packs = services.Packs is null || uids.Length == 0
                ? new Dictionary<Guid, ReceiptPackSet>()
                : services.Packs(uids);
            return (all, packs);
        }, cancellationToken);
        var facts = new Dictionary<Guid, PurchaseLineFacts?>();
        if (uids.Length > 0)
        {
            foreach (var fact in await ReadFactsAsync(supplier, uids, cancellationToken))
            {
                facts[fact.ProductUid] = fact;
            }
        }
        // A variant that is not a saleable stocked product is named and skipped.
        var problems = new List<string>();
        PurchaseOrderLineViewModel? firstLine = null;
        var done = 0;
        foreach (var variant in fresh)
        {
            // A variant that is missing or not saleable is named in the outcome and skipped; the
            // rest are still added.
            if (!stocked.TryGetValue(variant.Uid, out var product) || product.Type != ProductType.Stocked)
            {
                problems.Add(variant.Name + ": " + Localiser.Text(PurchaseOrdersStringKeys.ProblemNotStocked));
                continue;
            }
            facts.TryGetValue(variant.Uid, out var fact);
            sets.TryGetValue(variant.Uid, out var packSet);
            var line = new PurchaseOrderLineViewModel(Localiser, Formatter, services.Currency, variant.Uid,
                variant.Name, variant.Sku, product.BaseUnit, null,
                demandMode ? null : fact?.SuggestedCost ?? PackEntry.PerBase(product.DefaultPurchaseCost, PackEntry.OwnFactor(product.ProductUnit)),
                showsCost, fact, OnLineChanged, packSet, product.ProductUnit,
                productCost: product.DefaultPurchaseCost);
            var first = PackEntry.StartingChoice(line.PackChoices);
            if (!first.IsOwn)
            {
                line.SetPack(first, null);
            }
            // The cost typed in the entry fields applies to every variant.
            if (showsCost && !string.IsNullOrEmpty(enteredCost))
            {
                line.Cost.Text = enteredCost!;
            }
            line.MarkCameWithMainProduct();
            Lines.Add(line);
            firstLine ??= line;
            done++;
        }
        var outcome = new FanOutOutcome(productName, active.Count, done,
            active.Count - fresh.Length, set?.ArchivedCount ?? 0, problems);
        var sentence = MainProductFanOut.Sentence(Localiser, Formatter, outcome,
            VariantFanOutStringKeys.DocumentOrder);
        if (done > 0)
        {
            ClearMessages();
            MarkDirty();
            OnLineChanged();
            // firstLine is set whenever done is above zero, so the focus target is never null
            // here.
            LineFocusRequested?.Invoke(this, firstLine!);
        }
        // A fan-out with skipped or problem variants is said as a warning, even when some lines
        // were added.
        if (MainProductFanOut.WasClean(outcome))
        {
            SetNotice(sentence);
        }
        else
        {
            SetRefusal(sentence);
        }
        return done > 0;
    }

    private async Task<System.Collections.Generic.IReadOnlyList<PurchaseLineFacts>> ReadFactsAsync(
        Guid supplier, System.Collections.Generic.IReadOnlyList<Guid> products, CancellationToken cancellationToken)
    {
        var location = selectedLocation?.Uid ?? services.LocationUid();
        var guarded = await services.Purchasing.LineFacts
            .InvokeAsync(services.Actors.BeginActionAs(),
                new PurchaseLineFactsQuery(supplier, location, products), cancellationToken);
        // A refused or empty facts read gives no facts; lines keep their default costs and stock
        // rather than fail.
        return guarded.Verdict == GuardVerdict.Executed && guarded.Result is not null
            ? guarded.Result : System.Array.Empty<PurchaseLineFacts>();
    }

    /// <summary>Refresh every row's <b>In stock</b> and suggested <b>Cost</b> for the supplier and location now chosen.</summary>
    private async Task RefreshFactsAsync()
    {
        // Nothing to refresh on an empty order; this is run without awaiting from property
        // setters, so it must not throw on an empty order.
        if (Lines.Count == 0)
        {
            return;
        }
        var supplier = selectedSupplier?.Uid ?? Guid.Empty;
        var rows = Lines.OfType<PurchaseOrderLineViewModel>().ToArray();
        // Not cancellable: supplier and location changes start it without awaiting, and a later
        // change only overwrites the facts it applied.
        var facts = await ReadFactsAsync(supplier, rows.Select(row => row.ProductUid).ToList(), System.Threading.CancellationToken.None);
        foreach (var fact in facts)
        {
            // Facts for a product no longer on the order are ignored.
            rows.FirstOrDefault(row => row.ProductUid == fact.ProductUid)?.ApplyFacts(fact);
        }
    }

    private void OnLineChanged()
    {
        EmptyLines.Hide();
        MarkDirty();
        Refresh();
    }

    private void MarkDirty()
    {
        isDirty = true;
    }

    private void ClearMessages()
    {
        supplierMessage = string.Empty;
        orderDateMessage = string.Empty;
        Notify(nameof(SupplierMessage));
        Notify(nameof(OrderDateMessage));
    }

    /// <summary>Say the supplier comes first — beside the supplier field.</summary>
    private void SaySupplierFirst()
    {
        supplierMessage = Localiser.Text(PurchaseOrdersStringKeys.SupplierFirst);
        Notify(nameof(SupplierMessage));
    }

    private void SetRefusal(string sentence) { notifier.Warning(sentence); }
    private void SetFailure(string sentence) { notifier.Danger(sentence); }
    private void SetNotice(string sentence) { notifier.Info(sentence); }
}
