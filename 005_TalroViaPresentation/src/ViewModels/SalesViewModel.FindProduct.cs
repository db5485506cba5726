using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sales workspace — the cart view-model coordinating everything on that screen.
/// </summary>
public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, INotifyPropertyChanged, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    public void SayDiscountsHeldAtMinimum(IReadOnlyList<FloorHold> holds)
    {
        ArgumentNullException.ThrowIfNull(holds);

        if (holds.Count == 0) return;

        // The sum starts from the first hold rather than from zero, so it needs no zero value of
        // the amount type. The empty list has already returned above.
        var held = holds[0].Amount;

        for (var i = 1; i < holds.Count; i++) held += holds[i].Amount;

        // One hold names its product. Several holds give a count and the combined amount, for
        // example three holds of 0.50 give 1.50.
        RaiseToast(
            SalesToastKind.BillDiscountDropped,
            holds.Count == 1
                ? Localiser.Text(SalesEntryStringKeys.MinimumHeldDiscountOne, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = holds[0].ProductName, ["amount"] = SalesText.Amount(Formatter, held) })
                : Localiser.Text(SalesEntryStringKeys.MinimumHeldDiscountMany, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(holds.Count), ["amount"] = SalesText.Amount(Formatter, held) }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>
    /// Announces the minimum price held for the product of the last entry.
    /// </summary>
    private void SayMinimumLifted()
    {
        var product = lastEntryFeedback.MinimumHeldProduct;

        if (product is null) return;

        RaiseToast(
            SalesToastKind.PackOutcome,
            Localiser.Text(SalesEntryStringKeys.MinimumPriceLifted, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>
    /// Reads the pack facts a cart line needs.
    /// </summary>
    /// <param name="line">A cart line.</param>
    /// <returns>The line's own-unit facts, or null when the line has none.</returns>
    private PackLineFacts? PackFactsOf(ISalesCartLine line)
    {
        var productUid = line.ProductUid;
        // A line with an empty product identifier has no pack facts.
        if (productUid == Guid.Empty) return null;

        // A line without a pack and without levels has no pack facts.
        var pack = line.Pack;
        if (pack is null && cart.LevelsFor(productUid).Count == 0) return null;

        // The line's own unit, from its pack or else from the cart.
        var ownUnit = pack?.OwnUnit ?? cart.OwnUnitOf(productUid);
        if (ownUnit is null) return null;

        return new PackLineFacts(
            PackWords,
            ownUnit,
            PastStockAllowed: cart.NegativeStockPolicy != NegativeStockPolicy.Blocked,
            Rounding: cart.RoundingMode);
    }

    /// <summary>
    /// The pack of the selected line, or null.
    /// </summary>
    private CartLinePack? SelectedPack
    {
        get
        {
            // A negative or out-of-range selection, including the empty cart, yields no pack.
            if (cart.SelectedLineIndex < 0 || cart.SelectedLineIndex >= cart.Lines.Count) return null;

            return cart.Lines[cart.SelectedLineIndex].Pack;
        }
    }

    /// <summary>
    /// Offers a command to whatever is attached; the shell resolves the deferred
    /// work.
    /// </summary>
    /// <param name="command">The command being requested.</param>
    private void Raise(SalesCommand command)
    {
        // Guid.Empty means no particular payment method was chosen.
        Raise(command, Guid.Empty);
    }

    private void Raise(SalesCommand command, Guid paymentMethodUid)
    {
        // The command is noted before any of the refusal checks, so refused commands are recorded
        // too.
        NoteBasketCommand(command);

        // New sale from the Completion surface puts the counter back.
        if (command == SalesCommand.NewSale && IsCompletionOpen)
        {
            CloseCompletion();

            return;
        }

        // Commands refused while a capture owns the cart only repaint.
        if (IsCaptureOpen && RefusedWhileCapturing.Contains(command))
        {
            Refresh();

            return;
        }

        if (LockedActionFor(command) is { } locked && RefusedByLock(locked))
        {
            Refresh();

            return;
        }

        // Pay on an empty cart does nothing, except in a return.
        if (command == SalesCommand.OpenPayment && cart.IsEmpty && !IsExchangeMode)
        {
            Refresh();

            return;
        }

        // A refused row keeps the cart from paying, except in a return.
        if (command == SalesCommand.OpenPayment && HasRefusedRows && !IsExchangeMode)
        {
            SayPayBlockedByRefusedRow();
            Refresh();

            return;
        }

        // The shell fills in Work while the event is being raised. Whatever it set, or nothing,
        // becomes the pending command that Refresh then reflects.
        var request = new SalesCommandRequestedEventArgs(command, paymentMethodUid);
        CommandRequested?.Invoke(this, request);
        PendingCommand = request.Work;
        Refresh();
    }

    /// <summary>
    /// Re-reads the command keys and rebuilds the toolbar.
    /// </summary>
    private void ReconcileToolbar()
    {
        var bindings = router.PermittedBindings(actors.BeginActionAs().Permissions);

        ReconcileExchangeToolbar(bindings);

        var desired = new List<ShortcutBinding>();

        foreach (var command in SalesToolbar.Order)
        {
            if (!routable.Contains(command)) continue;

            // Find product is reached by its own key and never offered as a toolbar
            // button.
            if (command == SalesCommand.FindProduct) continue;

            // Only the first permitted binding for each command is taken, so a command bound to
            // several keys gives one toolbar button.
            foreach (var binding in bindings)
            {
                if (binding.Command != command) continue;

                desired.Add(binding);
                break;
            }
        }

        while (Toolbar.Count > desired.Count) Toolbar.RemoveAt(Toolbar.Count - 1);

        for (var index = 0; index < desired.Count; index++)
        {
            var prominent = desired[index].Command == SalesCommand.OpenPayment;

            // Pay is offered only when the cart holds something and no refused row
            // blocks it.
            var enabled = desired[index].Command != SalesCommand.OpenPayment || !cart.IsEmpty && !HasRefusedRows;

            // Reuse the existing item when only its keystroke moved.
            if (index < Toolbar.Count && Toolbar[index].Command == desired[index].Command)
            {
                Toolbar[index].Refresh();

                Toolbar[index].SetEnabled(enabled);
            }
            else if (index < Toolbar.Count) Toolbar[index] = new SalesCommandButtonViewModel(Localiser, desired[index], prominent, enabled);
            else Toolbar.Add(new SalesCommandButtonViewModel(Localiser, desired[index], prominent, enabled));

            // The held count rides the hold-and-recall button's own badge.
            Toolbar[index].SetBadge(desired[index].Command == SalesCommand.HoldSale ? heldCount : 0);
        }

        var pay = PayButton;

        var trailing = TrailingButton;

        var customer = CustomerKeystroke;

        // Change notifications go out only when the resolved button instance or the keystroke text
        // differs, which avoids rebinding the view on every reconcile.
        if (!ReferenceEquals(pay, lastPayButton))
        {
            lastPayButton = pay;

            Notify(nameof(PayButton));
        }

        if (!ReferenceEquals(trailing, lastTrailingButton))
        {
            lastTrailingButton = trailing;

            Notify(nameof(TrailingButton));
        }

        if (!string.Equals(customer, lastCustomerKeystroke, StringComparison.Ordinal))
        {
            var wasKeyed = lastCustomerKeystroke.Length > 0;

            lastCustomerKeystroke = customer;

            Notify(nameof(CustomerKeystroke));

            // HasCustomerKeystroke is notified only when the keystroke flips between empty and
            // non-empty.
            if (wasKeyed != customer.Length > 0) Notify(nameof(HasCustomerKeystroke));
        }
    }

    /// <summary>
    /// Rebuilds the presentation over the cart's current lines and the entry line's
    /// capture state.
    /// </summary>
    private void ReconcileLines()
    {
        var cartLines = cart.Lines;

        // The unit lookup is cleared before rows are rebound, so each line reads its unit afresh
        // for this rebuild.
        sellingUnitLookup.Forget();

        var capture = CaptureKind;

        // Whether the pending capture has no row yet and needs a provisional one.
        var provisional = capture.PrecedesItsLine();

        // Rows whose values changed in this rebuild.
        var changedRows = new List<int>();

        // Pack facts read once per line.
        var packs = new PackLineFacts?[cartLines.Count];

        for (var index = 0; index < cartLines.Count; index++) packs[index] = PackFactsOf(cartLines[index]);

        var canPoint = Enumerable.Any(
            router.PermittedBindings(actors.BeginActionAs().Permissions),
            static binding => binding.Command == SalesCommand.FindProduct);

        for (var index = 0; index < cartLines.Count; index++)
        {
            var highlighted = index == cart.SelectedLineIndex;

            // The line's displayed unit; a line without a specified quantity has none.
            SellingUnit? unit = cartLines[index].Quantity.IsSpecified
                ? sellingUnits(cartLines[index].Quantity.Unit.Code)
                : null;

            var pack = packs[index];

            if (index < Lines.Count)
            {
                // The fingerprint is compared before and after rebinding, so only rows whose shown
                // values actually moved count as changed. That count decides the recent-line
                // choice.
                var before = Lines[index].Fingerprint;

                Lines[index].Bind(cartLines[index], highlighted, canPoint, unit, pack);

                if (!string.Equals(before, Lines[index].Fingerprint, StringComparison.Ordinal))
                    changedRows.Add(index);
            }
            else
            {
                Lines.Add(new CartLineViewModel(Localiser, Formatter, cartLines[index], highlighted, canPoint, unit, pack));

                changedRows.Add(index);
            }
        }

        if (provisional)
        {
            var (description, unitText) = ProvisionalRow(capture);

            if (cartLines.Count < Lines.Count)
            {
                Lines[cartLines.Count].BindProvisional(description, unitText);
            }
            else
            {
                Lines.Add(new CartLineViewModel(Localiser, Formatter, description, unitText));
            }
        }

        // The provisional row always sits at index cartLines.Count, directly after the real lines,
        // and is counted as a row for the trim below.
        var total = cartLines.Count + (provisional ? 1 : 0);

        // Refused rows sit after the cart lines and any provisional row. The count returned here
        // is added on so that the trim below keeps them.
        var refused = total + ReconcileRefusedRows(total);

        while (Lines.Count > refused) Lines.RemoveAt(Lines.Count - 1);

        TagExchangeRows();

        // After a cart change, the recent line is the one row that changed, provided
        // the cart did not shrink.
        if (cartChanged)
        {
            // A cart change that adds or edits exactly one row marks that row as recent. A
            // removal, or a change touching several rows, marks none, so a bulk update never
            // flashes a random line.
            recentLineIndex = cartLines.Count >= previousCartLineCount && changedRows.Count == 1 ? changedRows[0] : -1;
        }

        previousCartLineCount = cartLines.Count;

        // No row expands while the add-count dialog is open or no capture runs. Otherwise the
        // provisional row expands if there is one, and the selected line expands if not.
        var expanded = capture == CartCaptureKind.None || IsAddCountDialogOpen
            ? -1
            : provisional
                ? cartLines.Count
                : cart.SelectedLineIndex;

        for (var index = 0; index < Lines.Count; index++)
        {
            Lines[index].Expand(index == expanded ? capture : CartCaptureKind.None, this);
            Lines[index].MarkRecent(index == recentLineIndex);
        }
    }

    /// <summary>
    /// The serial capture's subtitle.
    /// </summary>
    private string SerialSubtitle()
    {
        var eventPrice = string.Empty;

        ReadSerialSubtitle(ref eventPrice);

        return eventPrice;
    }

    /// <summary>
    /// The provisional row's description and unit for the open capture.
    /// </summary>
    private (string Description, string Unit) ProvisionalRow(CartCaptureKind capture)
    {
        switch (capture)
        {
            case CartCaptureKind.Quantity:
                return (QuantityPrompt?.Description ?? string.Empty, QuantityUnitPriceText);
            case CartCaptureKind.Batch:
                return (batchChoiceProduct, string.Empty);
            case CartCaptureKind.Variant:
                return (variantChoiceProduct, string.Empty);
            case CartCaptureKind.Serial:
                return (SerialSubtitle(), string.Empty);
            default:
                return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Selects the line <paramref name="by"/> above or below the current one,
    /// clamped to the grid.
    /// </summary>
    /// <param name="by">Positive to step down, negative to step up.</param>
    private void MoveSelection(int by)
    {
        if (cart.Lines.Count == 0) return;

        // With no selection the step counts from the first line, so stepping down by one selects
        // index 1.
        var current = cart.SelectedLineIndex < 0 ? 0 : cart.SelectedLineIndex;

        // The result is clamped, so stepping past either end stays on the first or last line.
        cart.SelectedLineIndex = Math.Clamp(current + by, 0, cart.Lines.Count - 1);

        Refresh();
    }

    /// <summary>
    /// Raised when a cart change lands a line, with the line's index.
    /// </summary>
    public event EventHandler<int>? LineChangedRecently;

    /// <summary>
    /// Clears the recency highlight.
    /// </summary>
    public void ClearRecentLine()
    {
        if (recentLineIndex < 0) return;

        recentLineIndex = -1;

        foreach (var row in Lines) row.MarkRecent(false);
    }

    /// <summary>
    /// Re-reads the cart after it changed, on the UI thread only.
    /// </summary>
    private void OnCartChanged(object? sender, EventArgs e)
    {
        dispatch(() =>
        {
            // Refused rows from the ending basket are dropped once, on the first cart change after
            // the basket ends, and then the flag clears.
            if (basketEnding)
            {
                basketEnding = false;
                DropRefusedRows(true);
            }

            // The flag is only true for the length of this Refresh. ReconcileLines uses it to tell
            // a cart-driven rebuild from other repaints, so the recent line moves only when the
            // cart itself changed.
            cartChanged = true;

            Refresh();

            cartChanged = false;

            OfferDiscountChoice();

            // The event fires after the refresh, so handlers see the already rebuilt Lines
            // collection with the recent row marked.
            if (recentLineIndex >= 0) LineChangedRecently?.Invoke(this, recentLineIndex);
        });
    }

    /// <summary>
    /// Formats scaled units as a quantity: a grouped whole part and up to six decimal places.
    /// </summary>
    private static string FormatTotalQuantity(long scaledUnits)
    {
        // Scaled units carry six implied decimal places, so 1,500,000 becomes 1.5 and
        // 1,234,567,000,000 becomes "1,234,567". The invariant culture fixes the comma grouping
        // and the dot separator whatever the till's own profile.
        var value = scaledUnits / 1_000_000m;

        return value.ToString("#,##0.######", System.Globalization.CultureInfo.InvariantCulture);
    }

    public DiscountChoiceViewModel DiscountChoiceModal { get { return discountChoiceModal; } }

    public bool IsDiscountChoiceOpen
    {
        get { return layers.Top == SalesOverlayKind.DiscountChoice; }
    }

    /// <summary>
    /// Carries the operator's A/B answer into the cart.
    /// </summary>
    /// <returns>
    /// True when the shown basket genuinely changed; false when the answer left it the same.
    /// </returns>
    private bool AcceptDiscountChoice(DiscountSources applied)
    {
        // An answer that leaves the basket unchanged keeps the overlay open and skips the refresh.
        if (!cart.SetDiscountChoice(applied).Changed)
        {
            return false;
        }

        // Close only this overlay and return focus to product entry.
        if (layers.Close(SalesOverlayKind.DiscountChoice))
        {
            RequestEntryFocus();
        }

        // The offer runs again after the overlay closes, so a further pending discount choice can
        // appear.
        OfferDiscountChoice();

        Refresh();

        return true;
    }

    private void AnswerDiscountChoiceBestOnly()
    {
        // The best-only answer takes the same path as the other answer.
        AcceptDiscountChoice(DiscountSources.None);
    }

    /// <summary>
    /// Raised just before the find-product window opens.
    /// </summary>
    public event EventHandler? FindProductOpening;

    public FindProductWindowViewModel FindProduct
    {
        get { return findProduct; }
    }

    /// <summary>
    /// Whether the find-product window is among the open overlays.
    /// </summary>
    public bool IsFindProductOpen
    {
        get { return layers.Contains(SalesOverlayKind.FindProduct); }
    }

    /// <summary>
    /// Creates the find-product window over the screen's details panel and, when
    /// given, subscribes to the catalogue's filter publications.
    /// </summary>
    /// <param name="details">The panel shown beside the results.</param>
    /// <param name="filterValues">Reads the current filter values, or null.</param>
    /// <param name="catalogue">The search catalogue, or null.</param>
    public void ConfigureFindProduct(
        ProductDetailsPanelViewModel details,
        Func<FindFilterValues>? filterValues = null,
        ISearchCatalogueHost? catalogue = null)
    {
        ArgumentNullException.ThrowIfNull(details);

        findFilterValues = filterValues;

        // Reconfiguring replaces the window, and the old one is disposed first.
        findProduct?.Dispose();
        findProduct = new FindProductWindowViewModel(
            Localiser, Formatter, PackWords, details, this, dispatch, log);

        // Only the first catalogue given is subscribed to. Later calls keep the existing one,
        // which stops duplicate subscriptions.
        if (catalogue is not null && findCatalogue is null)
        {
            findCatalogue = catalogue;
            catalogue.FindFiltersPublished += this.OnFindFiltersPublished;
        }

        // Every call adds this handler again, so calling this more than once makes each request
        // open the window more than once.
        FindProductRequested += this.OnFindProductRequested;
    }

    /// <summary>
    /// Opens the find-product window, pre-seeded with the operator's typed text.
    /// </summary>
    public void OpenFindProduct(string? query)
    {
        var window = findProduct;

        // A second open while the window is already showing is ignored.
        if (window is null || IsFindProductOpen) return;

        // A pending search preview must not fire over the open window.
        CancelPendingPreview();

        if (HasSearchResults)
        {
            // The entry field's results close before the window searches.
            Picker.Close();
            previewedText = string.Empty;
        }

        // The filter build is retried on each open, so filter values that failed earlier can still
        // arrive.
        findCatalogue?.RetryFilterBuild();

        FindProductOpening?.Invoke(this, EventArgs.Empty);

        window.Open(query ?? string.Empty);

        OpenOverlay(SalesOverlayKind.FindProduct);
    }

    /// <summary>
    /// Closes the find-product window and returns the keyboard to the product
    /// entry field.
    /// </summary>
    public void CloseFindProduct()
    {
        // Closing does nothing if the window was not open, so focus and discount offers are not
        // disturbed.
        if (!layers.Close(SalesOverlayKind.FindProduct)) return;

        // The window is released and kept, so it can be opened again. Disposal happens only in
        // DetachFindProduct.
        ReleaseFindProduct();

        Refresh();

        RequestEntryFocus();

        OfferDiscountChoice();
    }

    /// <summary>
    /// The catalogue published new filter values: pass the news on to the window.
    /// </summary>
    private void OnFindFiltersPublished(object? sender, EventArgs e)
    {
        filterValuesPublished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Drops the subscription to the catalogue and disposes the find-product window.
    /// </summary>
    private void DetachFindProduct()
    {
        if (findCatalogue is not null)
        {
            findCatalogue.FindFiltersPublished -= this.OnFindFiltersPublished;
            findCatalogue = null;
        }

        // The field still holds the disposed window after this.
        findProduct?.Dispose();
    }

    /// <summary>
    /// Releases the find-product window without disposing it; called on close.
    /// </summary>
    private void ReleaseFindProduct()
    {
        findProduct?.Release();
    }

    /// <summary>
    /// Opens the find-product window with the requested query.
    /// </summary>
    private void OnFindProductRequested(object? sender, FindProductRequestedEventArgs e)
    {
        OpenFindProduct(e.Query);
    }

    // ── The find window's host ──────────────

    bool IFindProductHost.CanSell
    {
        get { return actors.BeginActionAs().Permissions.Has(Permissions.SalesCreate); }
    }

    string IFindProductHost.AddNotice
    {
        get { return UnresolvedOffer; }
    }

    FindFilterValues IFindProductHost.FilterValues
    {
        get { return findFilterValues?.Invoke() ?? FindFilterValues.Empty; }
    }

    event EventHandler IFindProductHost.FilterValuesPublished
    {
        add { filterValuesPublished += value; }
        remove { filterValuesPublished -= value; }
    }

    Func<FindProductAnswer> IFindProductHost.PrepareFind(string text, FindFilterQuery filters)
    {
        return entry.PrepareFind(text, filters);
    }

    void IFindProductHost.ApplyFind(FindProductAnswer answer)
    {
        entry.ApplyFind(answer);
    }

    ProductEntryOutcome IFindProductHost.AddFound(ProductHit row)
    {
        // The level chosen in the window, if any, goes with the product.
        return AfterFindAdd(entry.AddFound(row.Uid, row.Pack?.LevelUid));
    }

    ProductEntryOutcome IFindProductHost.AddFoundDevice(string code)
    {
        return AfterFindAdd(entry.AddFoundDevice(code));
    }

    void IFindProductHost.CloseFind()
    {
        CloseFindProduct();
    }

    private ProductEntryOutcome AfterFindAdd(ProductEntryOutcome outcome)
    {
        CancelPendingPreview();

        lastEntryFeedback = entry.LastSubmission;

        var clearedFromRefusedRow = RecordRefusedRow(lastEntryFeedback);

        ClearRefusedRowsAnswered(outcome);

        // The entry text clears only when the product was added or a refused row was resolved. Any
        // other outcome leaves the typed text for correction.
        if (outcome == ProductEntryOutcome.Added || clearedFromRefusedRow) entryText = string.Empty;

        ReportEntry(outcome);

        SyncSearchResults();

        SyncCounterPrompts();

        // Recording the current text as already previewed stops a preview firing for text the find
        // window has just handled.
        previewedText = entryText;

        Refresh();

        // Approval and refusal prompts follow the refresh, so they appear over the updated grid.
        BeginNegativeStockApprovalIfRefused();

        SayPackRefusal();

        return outcome;
    }

    // ── OtherItem modal ──────────────

    public InputField OtherItemNameField { get; private set; } = null!;

    public InputField OtherItemPriceField { get; private set; } = null!;

    public InputField OtherItemQuantityField { get; private set; } = null!;

    [MemberNotNull(nameof(OtherItemNameField), nameof(OtherItemPriceField), nameof(OtherItemQuantityField))]
    private void InitialiseOtherItem(ILocaliser localiser, FormatProfile profile, Func<decimal, string> bound)
    {
        OtherItemNameField = new InputField(InputRules.For(InputKind.OtherItemName), localiser, true, bound)
        {
            MessageOverride = v => v.Problem == InputProblem.Empty
                ? localiser.Text(SalesOtherItemStringKeys.NameRequired)
                : null,
        };

        OtherItemPriceField = new InputField(InputRules.Money(profile), localiser, true, bound)
        {
            MessageOverride = v => v.Problem is InputProblem.Empty or InputProblem.BelowMinimum or InputProblem.AboveMaximum
                ? localiser.Text(SalesOtherItemStringKeys.PriceNotPositive)
                : null,
        };

        // Quantity must be a whole number of at least one with no upper bound given. The false
        // argument is passed as it stands.
        OtherItemQuantityField = new InputField(InputRules.WholeNumber(profile, 1, null, false), localiser, true, bound)
        {
            MessageOverride = v => v.Problem is InputProblem.Empty or InputProblem.NotRecognised or InputProblem.BelowMinimum or InputProblem.AboveMaximum or InputProblem.NotNumeric
                ? localiser.Text(SalesOtherItemStringKeys.QuantityNotPositive)
                : null,
        };
    }

    /// <summary>
    /// Rules are rebuilt when the format profile changes, so money and number parsing follow the
    /// new separators and currency.
    /// </summary>
    private void RefreshOtherItemFormats(FormatProfile profile)
    {
        OtherItemPriceField.Rule = InputRules.Money(profile);
        OtherItemQuantityField.Rule = InputRules.WholeNumber(profile, 1, null, false);

        // The currency mark beside the price follows the new profile.
        Notify(nameof(OtherItemPriceMark));
    }

    /// <summary>
    /// Wires the sale's Other item entry.
    /// </summary>
    public void ConfigureOtherItem(IOtherItemEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        otherItem = entry;
    }

    /// <summary>
    /// Whether this screen offers the Other item at all.
    /// </summary>
    public bool IsOtherItemOffered()
    {
        return otherItem?.IsOffered == true;
    }

    /// <summary>
    /// Whether the Other item dialog is the topmost overlay.
    /// </summary>
    public bool IsOtherItemOpen
    {
        get { return layers.Top == SalesOverlayKind.OtherItem; }
    }

    /// <summary>
    /// The dialog's own localised words.
    /// </summary>
    public string OtherItemTitle => Localiser.Text(SalesOtherItemStringKeys.Title);

    public string OtherItemLead => Localiser.Text(SalesOtherItemStringKeys.Lead);

    public string OtherItemNameLabel => Localiser.Text(SalesOtherItemStringKeys.NameLabel);

    public string OtherItemNamePlaceholder => Localiser.Text(SalesOtherItemStringKeys.NamePlaceholder);

    public string OtherItemPriceLabel => Localiser.Text(SalesOtherItemStringKeys.PriceLabel);

    public string OtherItemQuantityLabel => Localiser.Text(SalesOtherItemStringKeys.QuantityLabel);

    /// <summary>
    /// The currency mark beside the price field, in the active profile's placement.
    /// </summary>
    public MoneyAffix OtherItemPriceMark => MoneyAffix.From(Formatter);

    /// <summary>
    /// Whether the create-product toggle shows for this operator.
    /// </summary>
    public bool OtherItemOffersCreate => otherItemMayCreate;

    public bool OtherItemCreateProduct
    {
        get { return otherItemCreate; }

        set
        {
            if (otherItemCreate == value) return;

            otherItemCreate = value;

            Notify(nameof(OtherItemCreateProduct));
        }
    }

    public string OtherItemCreateLabel => Localiser.Text(SalesOtherItemStringKeys.CreateLabel);

    public string OtherItemCreateHint => Localiser.Text(SalesOtherItemStringKeys.CreateHint);

    public string OtherItemCancelLabel => Localiser.Text(SalesOtherItemStringKeys.Cancel);

    public string OtherItemAddLabel => Localiser.Text(SalesOtherItemStringKeys.Add);

    public string OtherItemRefusal => otherItemRefusal;

    public bool HasOtherItemRefusal => otherItemRefusal.Length > 0;

    /// <summary>
    /// Opens the dialog when the Other item is offered.
    /// </summary>
    public async Task OpenOtherItemAsync()
    {
        var entry = otherItem;

        if (entry is null || !entry.IsOffered || IsOtherItemOpen) return;

        // ConfigureAwait(true) brings the dialog's state changes back onto the UI context after
        // the permission check.
        var mayCreate = await entry.MayCreateProductAsync().ConfigureAwait(true);

        otherItemMayCreate = mayCreate;
        // Each opening starts with the create toggle off and no refusal, whatever the last attempt
        // left.
        otherItemCreate = false;
        otherItemRefusal = string.Empty;

        OtherItemNameField.Clear();
        OtherItemPriceField.Clear();
        OtherItemQuantityField.Clear();
        // The quantity defaults to one, written in the active profile's number format.
        OtherItemQuantityField.Text = Formatter.Count(1);

        OpenOverlay(SalesOverlayKind.OtherItem);
    }

    /// <summary>
    /// Validates the three fields, records the refusal line when anything
    /// blocks, and otherwise hands the entry its request — closing on success,
    /// refusing in place on any other verdict.
    /// </summary>
    public async Task ConfirmOtherItemAsync()
    {
        var entry = otherItem;

        // otherItemBusy stops a second confirm while a request is in flight, for example from a
        // double key press.
        if (entry is null || !IsOtherItemOpen || otherItemBusy) return;

        otherItemRefusal = string.Empty;

        if (!InputForm.Check(OtherItemNameField, OtherItemPriceField, OtherItemQuantityField))
        {
            otherItemRefusal = FirstOtherItemMessage();
            Refresh();

            return;
        }

        // This re-checks what the field rules already enforce, and also stops a whole-number value
        // too large to cast to long.
        if (!OtherItemPriceField.TryGetMoney(Formatter.Profile.Currency, out var unitPrice)
            || !OtherItemQuantityField.TryGetNumber(out var quantity)
            || quantity != Math.Truncate(quantity)
            || quantity < 1m
            || quantity > long.MaxValue)
        {
            // If the price reads as money, the fault is taken to be the quantity; otherwise the
            // price is blamed.
            otherItemRefusal = Localiser.Text(
                OtherItemPriceField.TryGetMoney(Formatter.Profile.Currency, out _)
                    ? SalesOtherItemStringKeys.QuantityNotPositive
                    : SalesOtherItemStringKeys.PriceNotPositive);
            Refresh();

            return;
        }

        otherItemBusy = true;

        try
        {
            var outcome = await entry.AddAsync(
                new OtherItemRequest(
                    OtherItemNameField.Text.Trim(),
                    unitPrice,
                    (long)quantity,
                    otherItemMayCreate && otherItemCreate))
                .ConfigureAwait(true);

            if (outcome.Verdict == OtherItemVerdict.Added)
            {
                // The dialog may already have closed while the request was in flight.
                if (IsOtherItemOpen) Escape();

                // A non-empty product identifier means a catalogue product was saved as well,
                // which earns a separate notice.
                if (outcome.ProductUid != Guid.Empty)
                    RaiseToast(
                        SalesToastKind.OtherItemOutcome,
                        Localiser.Text(SalesOtherItemStringKeys.ProductSaved, new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["name"] = OtherItemNameField.Text.Trim(),
                        }),
                        StatusAlertSeverity.Info);

                Refresh();
            }
            else
            {
                // Refused in place: the typed values stay for correction; a product
                // already saved is not offered for creation again.
                if (outcome.ProductUid != Guid.Empty) otherItemCreate = false;

                otherItemRefusal = OtherItemWords(outcome);
                Refresh();
            }
        }
        finally
        {
            // The flag clears in finally, so a failed request does not leave the dialog stuck.
            otherItemBusy = false;
        }
    }

    public void CancelOtherItem()
    {
        if (IsOtherItemOpen) Escape();
    }

    private string FirstOtherItemMessage()
    {
        // The first blocking field's own words, in the order name, price, quantity.
        foreach (var field in new InputField[] { OtherItemNameField, OtherItemPriceField, OtherItemQuantityField })
        {
            // Only a field that blocks and has a message is reported, and the first one found
            // wins.
            if (field.Blocks && field.HasMessage) return field.Message ?? string.Empty;
        }

        return string.Empty;
    }

    private string OtherItemWords(OtherItemOutcome outcome)
    {
        // A saved product with a failed add is reported ahead of the verdict itself.
        if (outcome.ProductUid != Guid.Empty && outcome.Verdict != OtherItemVerdict.Added)
            return Localiser.Text(SalesOtherItemStringKeys.ProductSavedNotAdded);

        return outcome.Verdict switch
        {
            OtherItemVerdict.NotOffered => Localiser.Text(SalesOtherItemStringKeys.NotOffered),
            OtherItemVerdict.PermissionRefused => Localiser.Text(SalesOtherItemStringKeys.PermissionRefused),
            OtherItemVerdict.NameNotAccepted => Localiser.Text(SalesOtherItemStringKeys.NameRequired),
            OtherItemVerdict.PriceNotPositive => Localiser.Text(SalesOtherItemStringKeys.PriceNotPositive),
            OtherItemVerdict.QuantityNotAccepted => Localiser.Text(SalesOtherItemStringKeys.QuantityNotPositive),
            OtherItemVerdict.ProductNotCreated => Localiser.Text(outcome.ProductVerdict switch
            {
                CounterCatalogVerdict.PermissionRefused => SalesOtherItemStringKeys.ProductPermission,
                CounterCatalogVerdict.UnknownUnit => SalesOtherItemStringKeys.ProductUnit,
                CounterCatalogVerdict.ProductLimitReached => ProductsStringKeys.RefusedProductLimit,
                _ => SalesOtherItemStringKeys.ProductFailed,
            }),
            OtherItemVerdict.CartDeclined => Localiser.Text(SalesOtherItemStringKeys.CartDeclined),
            _ => Localiser.Text(SalesOtherItemStringKeys.Failed),
        };
    }

    /// <summary>
    /// Opens a product by its identifier; null when the host wires no route.
    /// </summary>
    public Func<Guid, bool>? OpenProductRoute { get; set; }

    private bool HasRefusedRows => refusedRows.Count > 0;
}
