using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using System.Collections.ObjectModel;
using System.Globalization;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sale screen. An operator scans or types here all day.
/// <para>It is one screen doing three jobs at once — a shopping bag, a product search, and the act of paying. The things you must <b>see</b> (the lines, the running totals, who the sale is for) are always on screen; the things you only <b>act</b> on are floating layers over it.</para>
/// <para>The view handles only focus and routing. Decisions live in the <see cref="ShortcutRouter"/>, state here.</para>
/// </summary>
public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    /// <summary>The list does its own selecting, filtering and moving.</summary>
    VariantChoiceList VariantList => variantList ??= new VariantChoiceList(OnVariantListChanged);

    /// <summary>Raises the bindings that a change of the list touches.</summary>
    void OnVariantListChanged(VariantChoiceChange change)
    {
        Notify(nameof(SelectedVariantIndex));
        // Only a change of matches touches the filter, its hint and the no-match state; a move
        // touches just the selection.
        if (change == VariantChoiceChange.Match) { Notify(nameof(HasNoVariantMatch)); Notify(nameof(VariantChoiceHint)); Notify(nameof(VariantFilter)); }
    }

    /// <summary>Open only while there is a choice to make.</summary>
    bool IsVariantChoiceOpen => VariantChoices.Count > 0;

    /// <summary>The highlighted choice.</summary>
    public int SelectedVariantIndex { get => VariantList.SelectedIndex; set => VariantList.SelectedIndex = value; }

    /// <summary>The choices the filter lets through.</summary>
    public ObservableCollection<VariantChoiceViewModel> VariantShown => VariantList.Shown;

    /// <summary>The letters typed to filter the choices.</summary>
    public string VariantFilter { get => VariantList.Filter; set => VariantList.Filter = value; }

    /// <summary>Open while the variant choice is the capture on screen.</summary>
    public bool IsVariantDialogOpen => CaptureKind == CartCaptureKind.Variant;

    /// <summary>Whether a typed digit chooses a variant.</summary>
    bool VariantDigitsOn => VariantList.DigitsOn;

    /// <summary>Whether the filter leaves no choice.</summary>
    public bool HasNoVariantMatch => VariantList.HasNoMatch;

    public string VariantFilterPlaceholder => Localiser.Text(SalesEntryStringKeys.VariantFilter);
    public string VariantNoMatchText => Localiser.Text(SalesEntryStringKeys.VariantNoMatch);
    public string VariantAddLabel => Localiser.Text(SalesEntryStringKeys.VariantAdd);
    public string VariantChoiceTitle => Localiser.Text(SalesEntryStringKeys.VariantTitle);
    public string VariantCancelLabel => Localiser.Text(SalesEntryStringKeys.VariantCancel);
    public string VariantChoiceProduct => variantChoiceProduct;

    /// <summary>Empty the filter box.</summary>
    public bool ClearVariantFilter() => VariantList.ClearFilter();

    /// <summary>Put the line the cashier chose on the sale. Shared by a tap and a key, so both do the same thing.</summary>
    public ProductEntryOutcome ChooseVariant(Guid productUid)
    {
        // Read LastSubmission straight after the add; later calls could replace it.
        var outcome = entry.AddVariant(productUid);
        lastEntryFeedback = entry.LastSubmission;
        // The refused flag must come from this submission, since it decides below whether the
        // barcode is cleared.
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayPackRefusal();

        // The barcode is gone on success and on a fresh refusal alike.
        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;

        // Prompts are synced before Refresh so the redraw shows the state after this add.
        SyncCounterPrompts();
        ReportEntry(outcome);
        Refresh();

        // Focus goes back to the entry line so the next scan lands there whether the choice came
        // by tap or key.
        RequestEntryFocus();

        return outcome;
    }

    /// <summary>Put the choice at <paramref name="index"/> on the sale.</summary>
    public bool TryChooseVariantAt(int index) => VariantList.TryChooseAt(index, uid => ChooseVariant(uid));

    /// <summary>Choose the <paramref name="position"/>th variant while the choice is open. Otherwise nothing.</summary>
    public bool TryChooseVariantByDigit(int position) => IsVariantChoiceOpen && VariantDigitsOn && TryChooseVariantAt(position - 1);

    /// <summary>Move the selection by <paramref name="delta"/> rows. False at an end, where there is no row to move to.</summary>
    public bool MoveVariantSelection(int delta) => VariantList.Move(delta);

    // On an add, the cashier may be asked how many to start the line with; the question reuses LineQuantityField.
    TalroVia.Presentation.Sales.AddCountScanGuard AddCountGuard => addCountGuard ??= new(ScanInput);

    /// <summary>Whether the count-on-add question is open.</summary>
    bool IsAddCountDialogOpen => addingCount is not null && layers.Top == SalesOverlayKind.LineQuantity;

    /// <summary>
    /// Exposed as a method for callers outside the view model; it reads the same state as the
    /// property.
    /// </summary>
    public bool IsAskingHowMany() => IsAddCountDialogOpen;

    /// <summary>Whether the key has been dealt with, so it must not also reach the cart behind the question.</summary>
    public bool DropsScannedKey(AddCountKey kind, int keyCode, long nowMs)
    {
        // With the question closed every key passes through untouched.
        if (!IsAddCountDialogOpen) return false;

        var verdict = AddCountGuard.Observe(kind, keyCode, nowMs);
        if (verdict == AddCountKeyVerdict.Reject) RefuseScannedCount();

        // Both a rejected key and one the guard is still holding are kept from the cart; only Pass
        // lets it through.
        return verdict != AddCountKeyVerdict.Pass;
    }

    /// <summary>Not a number, so it could only have been scanned. The box is put back to one, and the refusal said.</summary>
    void RefuseScannedCount()
    {
        // The box is reset before the refusal is set, so the message stays with the restored
        // value.
        LineQuantityField.Text = Formatter.Count(1);
        LineQuantityField.Refuse(Localiser.Text(SalesEntryStringKeys.AddCountScanned));
        feedback.Report(ProductEntryOutcome.Unavailable);
        // Raised again so the view puts focus back on the count box after the refusal.
        CaptureOpened?.Invoke(this, CartCaptureKind.LineQuantity);
    }

    void ReportEntry(ProductEntryOutcome outcome) =>
        // Asking is not confirming.
        feedback.Report(outcome is ProductEntryOutcome.AwaitingInput && entry.PendingQuantity is { IsCount: true } ? default : outcome);

    void OpenAddCount(PendingQuantityPrompt counting)
    {
        // Captured before addingCount changes, because IsAddCountDialogOpen reads it.
        var wasClosed = !IsAddCountDialogOpen;
        QuantityPrompt = null;
        addingCount = counting;
        // A question already open keeps its typed count, rule and labels; only the pending product
        // behind it is replaced.
        if (!wasClosed) return;

        lineQuantityConfirm = null;
        AddCountGuard.Reset();
        // A unit with no decimal places gets a whole-number rule from 1 to 999,999; otherwise the
        // unit's own quantity rule decides the places allowed.
        LineQuantityField.Rule = counting.Unit.DecimalPlaces == 0
            ? InputRules.WholeNumber(Formatter.Profile, 1, 999_999, false)
            : InputRules.Quantity(Formatter.Profile, counting.Unit, false);
        LineQuantityField.Clear();
        // The box starts at one, so pressing Enter at once adds a single item.
        LineQuantityField.Text = Formatter.Count(1);
        LineQuantityTitle = Localiser.Text(SalesEntryStringKeys.AddCountTitle);
        LineQuantityLabel = Localiser.Text(SalesEntryStringKeys.AddCountLabel);
        LineQuantityCurrentText = Localiser.Text(SalesEntryStringKeys.AddCountProduct, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = counting.Description,
            ["price"] = SalesText.Amount(Formatter, counting.UnitPrice),
            ["unit"] = counting.UnitAbbreviation,
        });
        layers.Open(SalesOverlayKind.LineQuantity);
        CaptureOpened?.Invoke(this, CartCaptureKind.LineQuantity);
    }

    void ReleaseAddCount()
    {
        // Only closes when the question is the top layer, so a layer opened over it is never
        // escaped by mistake.
        if (layers.Top != SalesOverlayKind.LineQuantity) return;

        layers.Escape();
        addingCount = null;
        LineQuantityField.Clear();
        AddCountGuard.Reset();
    }

    void CancelAddCount()
    {
        // Unlike ReleaseAddCount, this also drops the pending quantity and the typed barcode,
        // leaving the entry as if nothing had been scanned.
        if (addingCount is null) return;

        // The question may already be covered or closed; addingCount is cleared either way.
        if (layers.Top == SalesOverlayKind.LineQuantity) layers.Escape();
        addingCount = null;
        LineQuantityField.Clear();
        AddCountGuard.Reset();
        entry.DismissPendingQuantity();
        lastEntryFeedback = ProductEntryFeedback.None;
        entryText = string.Empty;
        previewedText = string.Empty;
        RequestEntryFocus();
    }

    Task ConfirmAddCount()
    {
        if (addingCount is null) return Task.CompletedTask;

        var text = Submitted(LineQuantityField);
        // A blank, unreadable, zero or negative count is refused here; a message already set by
        // the field's own rule is kept rather than overwritten.
        if (text is null || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var count) || count <= 0m)
        {
            if (!LineQuantityField.HasMessage) LineQuantityField.Refuse(Localiser.Text(SalesEntryStringKeys.LineQuantityUnreadable));
            return Task.CompletedTask;
        }

        // Checked after parsing so the refusal can name the limit; the field rule alone does not
        // cap a count with decimal places.
        if (count > MaximumCountOnAdd)
        {
            LineQuantityField.Refuse(Localiser.Text(SalesEntryStringKeys.AddCountTooMany, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["maximum"] = Formatter.Number(MaximumCountOnAdd, 0),
            }));
            return Task.CompletedTask;
        }

        // From here on the order matches ChooseVariant: record the refusal, clear answered rows,
        // speak, then clear the barcode before prompts and totals are redrawn.
        var outcome = entry.AddWithQuantity(count);
        lastEntryFeedback = entry.LastSubmission;
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayPackRefusal();

        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;

        SyncCounterPrompts();
        // Marks the now-current entry text as already previewed, so a cleared line does not
        // trigger a fresh search on the old text.
        previewedText = entryText;
        feedback.Report(outcome);
        Refresh();
        RequestEntryFocus();
        // Runs last so any approval request sees the cart and feedback already updated for this
        // add.
        BeginNegativeStockApprovalIfRefused();
        return Task.CompletedTask;
    }

    public SalesViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        IActorSource actors,
        ShortcutRouter router,
        ISalesCart cart,
        IProductEntry entry,
        Action<Action>? dispatch = null,
        IReadOnlySet<SalesCommand>? routable = null,
        SalesEntryTiming? timing = null,
        IScanFeedback? feedback = null,
        IApprovalBroker? approvals = null,
        ICartCustomerEntry? customers = null,
        ICounterCatalogEntry? counterCatalog = null,
        Func<IReadOnlyList<string>>? expiryReasons = null,
        ISearchRebuildState? searchRebuild = null,
        Func<string, SellingUnit?>? sellingUnits = null,
        ScanInputSettings? scanInput = null,
        ILog? log = null)
    {
        // Formatter is checked further down, before its first use; the others are required
        // outright.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(entry);

        // A missing reasons source yields an empty list, never null.
        this.expiryReasons = expiryReasons ?? (() => Array.Empty<string>());
        sellingUnitLookup = new SellingUnitLookup(sellingUnits ?? (_ => null));
        // Lookups always go through SellingUnitLookup; with no source given every unit lookup
        // finds nothing.
        this.sellingUnits = sellingUnitLookup.Find;

        ArgumentNullException.ThrowIfNull(formatter);
        Localiser = localiser;
        Formatter = formatter;

        // Fields show their values with two decimal places.
        Func<decimal, string> number = value => formatter.Number(value, 2);
        discountMoneyRule = NumericRule.Money(formatter.Profile, false, true, null, null, false, null);
        discountPercentRule = NumericRule.Percent(formatter.Profile);
        PriceField = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser, true, number);
        LineQuantityField = new InputField(InputRules.WholeNumber(formatter.Profile, null, null, false), localiser, true, number);
        DiscountField = new InputField(new DiscountInputRule(discountMoneyRule, discountPercentRule, false), localiser, false, number);
        CounterProductPriceField = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser, true, number);
        InitialiseOtherItem(localiser, formatter.Profile, number);

        PriceField.PropertyChanged += (_, e) => AnnounceRefusal(e, nameof(PriceRefusal), nameof(HasPriceRefusal));
        LineQuantityField.PropertyChanged += (_, e) => AnnounceRefusal(e, nameof(LineQuantityRefusal), nameof(HasLineQuantityRefusal));
        DiscountField.PropertyChanged += (_, e) => AnnounceRefusal(e, nameof(DiscountRefusal), nameof(HasDiscountRefusal));

        Picker = new ProductPickerViewModel(localiser, formatter, PackWords, true, false)
        {
            RefusesWhenEmpty = () => cart.NegativeStockPolicy == NegativeStockPolicy.Blocked,
        };
        AttachPicker = new ProductPickerViewModel(localiser, formatter, null, false, false);
        Confirm = new ConfirmationGate(() => Localiser);

        this.actors = actors;
        this.router = router;
        this.cart = cart;
        this.entry = entry;
        this.dispatch = dispatch ?? (action => action());
        // Searches are treated as off-thread only when a real dispatcher was supplied; the default
        // runs actions inline.
        searchesOffThread = dispatch is not null;
        this.log = log ?? NullLog.Instance;
        this.approvals = approvals;
        this.customers = customers;
        this.counterCatalog = counterCatalog;
        // The self-handled commands are always routable, added to whatever set was passed in.
        this.routable = routable is not null ? new HashSet<SalesCommand>(routable.Concat(SelfHandled)) : SelfHandled;
        Timing = timing ?? SalesEntryTiming.Shipped;
        ScanInput = scanInput ?? new ScanInputSettings();
        this.feedback = feedback ?? SilentScanFeedback.Instance;

        // Every label starts empty and is filled by Resolve below, so none is null before the
        // first refresh.
        EntryWatermark = string.Empty;
        UnresolvedOffer = string.Empty;
        CartWarning = string.Empty;
        CartEmptyMessage = string.Empty;
        SearchResultsHeading = string.Empty;
        SearchResultsHint = string.Empty;
        BrowseNoMatchHint = string.Empty;
        SearchRebuildNotice = string.Empty;
        ModeIndicator = string.Empty;
        CustomerName = string.Empty;
        ItemCountText = string.Empty;
        TotalQuantityText = string.Empty;
        ToastPrintOutcome = string.Empty;
        ToastPrintAlert = string.Empty;
        PaymentRefusal = string.Empty;
        ToastReprintOutcome = string.Empty;
        ModalCloseLabel = string.Empty;
        EscKeyLabel = string.Empty;
        EnterKeyLabel = string.Empty;
        DeleteKeyLabel = string.Empty;
        RecallClearAllKeystroke = string.Empty;
        UpArrowLabel = string.Empty;
        DownArrowLabel = string.Empty;
        DrawerTitle = string.Empty;
        DrawerReasonLabel = string.Empty;
        PriceTitle = string.Empty;
        PriceLabel = string.Empty;
        PriceCurrentText = string.Empty;
        PriceArrowHint = string.Empty;
        DrawerConfirmLabel = string.Empty;
        DrawerCancelLabel = string.Empty;
        EntryRegionLabel = string.Empty;
        BrowseRegionLabel = string.Empty;
        CartRegionLabel = string.Empty;
        CustomerRegionLabel = string.Empty;
        TotalsRegionLabel = string.Empty;
        CartColumnProduct = string.Empty;
        CartColumnQuantity = string.Empty;
        CartColumnPrice = string.Empty;
        CartColumnTotal = string.Empty;

        // The guide is built with the permissions of the acting user at construction time.
        Guide = new ShortcutGuideViewModel(localiser, router, actors.BeginActionAs().Permissions);
        router.Map.Changed += (_, _) => Guide.RebuildFromMap();
        Guide.Saved += (_, alert) => RaiseToast(SalesToastKind.KeysChanged, alert.Text, alert.Severity);

        Totals = Array.Empty<TotalsRowViewModel>();

        this.searchRebuild = searchRebuild;
        if (searchRebuild is not null) searchRebuild.Changed += OnSearchRebuildChanged;

        // Resolve runs before subscribing to cart changes, so the first cart event meets filled
        // labels.
        Resolve();
        this.cart.Changed += OnCartChanged;
    }

    public ILocaliser Localiser { get; }
    public ConfirmationGate Confirm { get; }
    public IValueFormatter Formatter { get; }
    public SalesEntryTiming Timing { get; }

    public event EventHandler? FocusEntryRequested;
    public event EventHandler? CloseConfirmed;
    public event EventHandler<SalesCommandRequestedEventArgs>? CommandRequested;

    public string EntryRegionLabel { get; private set; }
    public string BrowseRegionLabel { get; private set; }
    public string ToolbarRegionLabel { get; private set; } = string.Empty;
    public string CartRegionLabel { get; private set; }
    public string CustomerRegionLabel { get; private set; }
    public string TotalsRegionLabel { get; private set; }

    public string EntryWatermark { get; private set; }

    // How the entry line resolves what the cashier has typed — one control for all three ways.
    public ProductSearchMode SearchMode => entry.SearchMode;

    /// <summary>The mode's own short name. Set by <see cref="Refresh"/>, not computed here.</summary>
    public string SearchModeName { get; private set; } = string.Empty;

    public bool IsModeEverything => entry.SearchMode == ProductSearchMode.Everything;
    public bool IsModeBarcode => entry.SearchMode == ProductSearchMode.Barcode;
    public bool IsModeTitle => entry.SearchMode == ProductSearchMode.Title;

    public string SwitchModeLabel { get; private set; } = string.Empty;
    public string SwitchModeKeystroke { get; private set; } = string.Empty;

    /// <summary>Move to the next mode and show what that makes of the line right now.</summary>
    public void CycleSearchMode()
    {
        // What has been typed is kept — it means something else now.
        entry.SearchMode = entry.SearchMode switch
        {
            ProductSearchMode.Everything => ProductSearchMode.Barcode,
            ProductSearchMode.Barcode => ProductSearchMode.Title,
            _ => ProductSearchMode.Everything,
        };
        // A preview still waiting would answer for the old mode, so it is cancelled first.
        CancelPendingPreview();

        // Every candidate is the previous mode's answer.
        previewedText = string.Empty;
        // Results already shown came from the old mode and are closed.
        Picker.Close();
        Refresh();

        // Re-searches what is typed under the new mode, but never while a capture is on screen.
        if (entryText.Length > 0 && !IsCaptureOpen) PreviewSearch();
        RequestEntryFocus();
    }

    public string EntryText
    {
        get => entryText;
        // Null becomes empty, so Length checks elsewhere never see null.
        set => entryText = value ?? string.Empty;
    }

    /// <summary>How this till reads scans.</summary>
    public ScanInputSettings ScanInput { get; }

    /// <summary>Strip the till's own marker off <see cref="EntryText"/> and say whether anything changed.</summary>
    public bool StripScanAffixes()
    {
        var affixes = ScanInput.Affixes;
        // With no affixes configured nothing is stripped.
        if (affixes.IsEmpty) return false;

        // Applied as a scanner event so the same affix rules used for real scans strip the text.
        var stripped = affixes.Apply(new ScanEvent(entryText, ScanSource.Scanner, TimeSpan.Zero)).Text;
        if (string.Equals(stripped, entryText, StringComparison.Ordinal)) return false;

        entryText = stripped;
        return true;
    }

    public string UnresolvedOffer { get; private set; }
    public bool HasUnresolvedOffer => UnresolvedOffer.Length > 0;

    public string SearchResultsHeading { get; private set; }
    public string SearchResultsHint { get; private set; }

    public ObservableCollection<SalesCommandButtonViewModel> Toolbar { get; } = new();
    public ObservableCollection<SalesCommandButtonViewModel> ExchangeToolbar { get; } = new();

    public SalesCommandButtonViewModel? PayButton => Toolbar.FirstOrDefault(button => button.Command == SalesCommand.OpenPayment);
    public SalesCommandButtonViewModel? TrailingButton => Toolbar.FirstOrDefault(button => button.IsTrailing);

    public string CustomerKeystroke => Toolbar.FirstOrDefault(button => button.Command == SalesCommand.SelectCustomer)?.Keystroke ?? string.Empty;
    public bool HasCustomerKeystroke => CustomerKeystroke.Length > 0;

    public bool HasBrowsePanel => HasSearchResults || HasBrowseNoMatchHint || HasSearchRebuildNotice || IsSearchSlow || HasUnresolvedOffer;

    public ObservableCollection<CartLineViewModel> Lines { get; } = new();

    public ProductPickerViewModel Picker { get; }
    public bool HasSearchResults => Picker.HasResults;

    public string BrowseNoMatchHint { get; private set; }
    /// <summary>
    /// Shown only once the current text has been searched and found nothing; text still waiting for
    /// a preview shows no hint, nor does text whose product was found and waits on a prompt or was refused for want of a lot.
    /// </summary>
    public bool HasBrowseNoMatchHint => EntryText.Length > 0 && !HasSearchResults && string.Equals(previewedText, entryText, StringComparison.Ordinal)
        && lastEntryFeedback is { Outcome: not ProductEntryOutcome.AwaitingInput, PricingRefusal: null, RefusedBatchNo: null };

    bool IsSearchRebuilding => searchRebuild is { IsRunning: true };

    public string SearchRebuildNotice { get; private set; }
    public bool HasSearchRebuildNotice => SearchRebuildNotice.Length > 0;

    public bool IsSearchSlow => searchSlow;
    public string SearchingNotice { get; private set; } = string.Empty;

    bool IsRebuildingEmptyState => IsSearchRebuilding && !HasSearchResults && entryText.Length > 0;
    /// <summary>
    /// During a search rebuild an empty result for typed text is not a true no-match.
    /// </summary>
    public bool IsBrowseNoMatchGenuine => HasBrowseNoMatchHint && !IsRebuildingEmptyState;

    public int SelectedLineIndex
    {
        get => cart.SelectedLineIndex;
        set
        {
            // Out-of-range indexes and the current one are ignored, which avoids a redraw when
            // nothing changes.
            if (value < 0 || value >= cart.Lines.Count || value == cart.SelectedLineIndex) return;
            cart.SelectedLineIndex = value;
            Refresh();
        }
    }

    public string CartEmptyMessage { get; private set; }
    /// <summary>
    /// Refused rows stay on screen, so the cart does not count as empty while any remain.
    /// </summary>
    public bool IsCartEmpty => cart.IsEmpty && refusedRows.Count == 0;

    public string CartColumnProduct { get; private set; }
    public string CartColumnQuantity { get; private set; }
    public string CartColumnPrice { get; private set; }
    public string CartColumnTotal { get; private set; }

    public string ItemCountText { get; private set; }
    public string TotalQuantityText { get; private set; }
    public string CustomerName { get; private set; }

    public IReadOnlyList<TotalsRowViewModel> Totals { get; private set; }
    /// <summary>
    /// Each access builds a new list from Totals.
    /// </summary>
    public IReadOnlyList<TotalsRowViewModel> VisibleTotals => [.. Totals.Where(row => row.IsVisible)];
    public IReadOnlyList<TotalsRowViewModel> LadderTotals => [.. VisibleTotals.Where(row => !row.IsDominant)];
    public IReadOnlyList<TotalsRowViewModel> DominantTotals => [.. VisibleTotals.Where(row => row.IsDominant)];

    public string ModeIndicator { get; private set; }

    public Task PendingCommand { get; private set; } = Task.CompletedTask;

    public ObservableCollection<HeldBasketViewModel> HeldBaskets { get; } = new();
    /// <summary>
    /// Open only while held orders is the top layer; a layer over it hides it.
    /// </summary>
    public bool IsHeldOrdersOpen => layers.Top == SalesOverlayKind.HeldOrders;
    public string RecallTitle => Localiser.Text(SalesEntryStringKeys.RecallTitle);
    public string RecallSearchLabel => Localiser.Text(SalesEntryStringKeys.RecallSearchLabel);
    public string RecallCountText { get; private set; } = string.Empty;
    public string RecallEmptyMessage => Localiser.Text(SalesEntryStringKeys.RecallEmpty);
    public bool IsHeldListEmpty => HeldBaskets.Count == 0;
    public string RecallSelectHint => Localiser.Text(SalesEntryStringKeys.RecallSelectHint);
}
