using System.ComponentModel;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Documents;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.SalespersonCommission;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The POS counter: a scan/search-led cart with totals, customer, salesperson and settle.</summary>
public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, INotifyPropertyChanged, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    private void ResolveExchange()
    {
        var returns = ReturnFlow;
        if (returns is null || !returns.IsExchangeStep)
        {
            // Outside the exchange step the returning list and the grand figure are cleared; the
            // other exchange labels keep their last text.
            ExchangeReturningLines = Array.Empty<ReturningLineViewModel>();
            ExchangeGrandText = string.Empty;
            return;
        }

        DocumentTotals replacement = cart.Totals;
        Money returnCredit = returns.ReturnCredit;
        Money difference = replacement.Total - returnCredit;
        // Only a strictly positive difference means collect; an exact even exchange (difference
        // zero) takes the refund label and shows a zero amount.
        bool collect = difference.ScaledUnits > 0;

        ExchangeReturningHeading = returns.ReturningHeading;
        ExchangeReturningLines = returns.ReturningLines;
        ExchangeReplacementHeading = Localiser.Text(ReturnFlowStringKeys.ReplacementHeading);

        // The return credit reads as a NEGATIVE figure, so no colour has to carry the direction.
        ExchangeReturnCreditLabel = Localiser.Text(ReturnFlowStringKeys.ReturnCredit);
        // The credit is negated for display, so a credit of 25.00 reads as -25.00 beside the
        // replacement goods.
        ExchangeReturnCreditText = Formatter.AmountPlain(-returnCredit);

        ExchangeSubtotalLabel = Localiser.Text(ReturnFlowStringKeys.ReplacementSubtotal);
        ExchangeSubtotalText = Formatter.AmountPlain(replacement.LineSubtotal);
        ExchangeDiscountRowLabel = Localiser.Text(ReturnFlowStringKeys.ReplacementDiscount);
        // A zero discount leaves the discount row empty rather than showing 0.00.
        ExchangeDiscountRowText = replacement.Discounts.IsZero ? string.Empty : Formatter.AmountPlain(replacement.Discounts);
        ExchangeTaxLabel = Localiser.Text(ReturnFlowStringKeys.SalesTax);
        ExchangeTaxText = Formatter.AmountPlain(replacement.Taxes);

        ExchangeReturningCountText = Localiser.Text(
            ReturnFlowStringKeys.ReturningCount,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(returns.ReturnedLineCount),
            });
        ExchangeReplacingCountText = Localiser.Text(
            ReturnFlowStringKeys.ReplacingCount,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(cart.Lines.Count),
            });

        // Labelled with the exact verb phrase: collect when the replacement costs more, refund otherwise.
        ExchangeGrandLabel = Localiser.Text(collect
            ? ReturnFlowStringKeys.AmountToCollect
            : ReturnFlowStringKeys.RefundDue);

        // Always non-negative: the label carries the direction; the difference's absolute
        // value is what either verb names.
        ExchangeGrandText = Formatter.AmountPlain(collect ? difference : -difference);

        // The store's own currency mark, its position the culture's own.
        ExchangeCurrencyAffix = Formatter.Profile.Decoration.Affix;

        SettleDifferenceLabel = Localiser.Text(ReturnFlowStringKeys.SettleDifference);
        SettleDifferenceKeystroke = SalesText.Chord(Localiser,
            ChordFor(SalesCommand.ExchangeSettle));
    }

    private void ReconcileExchangeToolbar(IReadOnlyList<ShortcutBinding> permitted)
    {
        var desired = new List<ShortcutBinding>();
        foreach (var command in ExchangeToolbarOrder)
        {
            // A command that cannot be routed here gets no chip even when a permitted binding
            // exists.
            if (!routable.Contains(command))
            {
                continue;
            }

            var binding = permitted.FirstOrDefault(each => each.Command == command);
            // The lookup is a default value when no binding matches, so the command comparison is
            // what tells a real binding from none.
            if (binding.Command == command)
            {
                desired.Add(binding);
            }
        }

        // An unchanged chip set refreshes the survivors in place; any change rebuilds the row.
        if (ExchangeToolbar.Count == desired.Count
            && ExchangeToolbar.Select(each => each.Command).SequenceEqual(desired.Select(each => each.Command)))
        {
            foreach (var chip in ExchangeToolbar)
            {
                chip.Refresh();
            }

            return;
        }

        ExchangeToolbar.Clear();
        foreach (var binding in desired)
        {
            ExchangeToolbar.Add(new SalesCommandButtonViewModel(
                Localiser,
                binding,
                false,
                true,
                binding.Command == SalesCommand.ApplyDiscount ? ReturnFlowStringKeys.LineDiscount : null));
        }
    }

    // In exchange mode the lines that came from the original bill carry the "from this sale" badge.
    private void TagExchangeRows()
    {
        bool exchange = IsExchangeMode;
        string badge = exchange ? Localiser.Text(ReturnFlowStringKeys.FromThisSale) : string.Empty;
        // Bounded by both lists, so if the row list and cart differ in length, only the
        // overlapping slots are tagged.
        for (int slot = 0; slot < Lines.Count && slot < cart.Lines.Count; slot++)
        {
            ISalesCartLine line = cart.Lines[slot];
            // A row gets the badge only in exchange mode and only when its name-and-SKU key is in
            // the from-sale set.
            Lines[slot].SetExchange(exchange, exchange && exchangeFromSale.Contains(ExchangeKeyOf(line.ProductName, line.Sku)), badge);
        }
    }

    /// <summary>Open the customer picker over the sale.</summary>
    public void OpenCustomerPicker(
        Func<string, int, IReadOnlyList<CounterCustomerViewModel>> find,
        Func<string, string, Guid?, Task<CounterCustomerViewModel?>> quickAdd,
        Func<string, bool>? isPhone = null,
        Func<IReadOnlyList<PickerOption>>? groupChoices = null,
        Action<CounterCustomerViewModel>? chosen = null)
    {
        ArgumentNullException.ThrowIfNull(find);

        // A null sink means the choice attaches to this sale; a bound one routes it elsewhere.
        customerChosenSink = chosen;
        customerLookup = find;
        customerQuickAdd = quickAdd;
        customerGroupChoices = groupChoices;
        looksLikeAPhone = isPhone;
        customerSearchTerm = string.Empty;
        // Any earlier quick-add typing, refusal or group is discarded on every opening.
        CloseCustomerQuickAdd();
        // Matches are loaded for an empty term before the overlay opens, so the picker never
        // appears with an unfilled list.
        RefreshCustomerMatches();
        OpenOverlay(SalesOverlayKind.CustomerSearch);
        Refresh();
    }

    /// <summary>Whether the inline quick-add row is open (on its own, or from a dead-end prompt).</summary>
    public bool IsCustomerQuickAddOpen { get; private set; }

    /// <summary>The quick-add name field.</summary>
    public string CustomerQuickAddName
    {
        get => customerQuickAddName;
        set
        {
            // One write path for the two typed fields: a refusal the owner sees must not survive an
            // edit (valid input never shows stale invalidity).
            SetQuickAddField(ref customerQuickAddName, value, nameof(CustomerQuickAddName));
        }
    }

    /// <summary>The quick-add phone field.</summary>
    public string CustomerQuickAddPhone
    {
        get => customerQuickAddPhone;
        set => SetQuickAddField(ref customerQuickAddPhone, value, nameof(CustomerQuickAddPhone));
    }

    /// <summary>Whether this rig offers group choices — false and the column does not draw.</summary>
    public bool HasCustomerQuickAddGroups => customerGroupChoices is not null;

    /// <summary>The quick-add row's group choices, fetched once per quick-add opening.</summary>
    public IReadOnlyList<PickerOption> CustomerQuickAddGroupOptions => customerQuickAddGroupOptions;

    /// <summary>The group the NEW customer joins — null is none.</summary>
    public PickerOption? CustomerQuickAddGroup
    {
        get => customerQuickAddGroup;
        set
        {
            if (Equals(customerQuickAddGroup, value))
            {
                return;
            }

            customerQuickAddGroup = value;
            Notify(nameof(CustomerQuickAddGroup));
        }
    }

    /// <summary>The owning command's exact refusal sentence — empty when none stands.</summary>
    public string CustomerQuickAddError { get; private set; } = string.Empty;

    /// <summary>Whether a refusal sentence stands.</summary>
    public bool HasCustomerQuickAddError => CustomerQuickAddError.Length > 0;

    // Cleared the next time the owner edits either typed field (valid input never shows stale
    // invalidity).
    /// <summary>Records a refusal's sentence on the add row.</summary>
    public void ReportCustomerQuickAddRefusal(string sentence)
    {
        CustomerQuickAddError = sentence ?? string.Empty;
        Notify(nameof(CustomerQuickAddError));
        Notify(nameof(HasCustomerQuickAddError));
    }

    private void SetQuickAddField(ref string field, string value, string propertyName)
    {
        // Both typed fields are treated alike here, so every trim check on them can rely on a
        // non-null string.
        string next = value ?? string.Empty;
        // Null is stored as empty, and an ordinally identical value raises no notifications and
        // keeps any refusal.
        if (string.Equals(field, next, StringComparison.Ordinal))
        {
            return;
        }

        field = next;
        Notify(propertyName);
        Notify(nameof(CanSaveQuickAddCustomer));
        // The refusal is cleared only when one stands, so ordinary typing raises no refusal
        // notifications.
        if (CustomerQuickAddError.Length > 0)
        {
            ReportCustomerQuickAddRefusal(string.Empty);
        }
    }

    /// <summary>Whether the quick-add row has something to save (the "Add" enablement).</summary>
    public bool CanSaveQuickAddCustomer =>
        CustomerQuickAddName.Trim().Length > 0 || CustomerQuickAddPhone.Trim().Length > 0;

    /// <summary>Primary "Add" from the picker list — opens the inline add row seeded from the search text: a phone-shaped query seeds the PHONE box, anything else (including the empty state) starts the NAME box; the owner types the rest.</summary>
    public void BeginQuickAddCustomer()
    {
        // No quick-add host bound: an "Add" press is a true no-op, no phantom state.
        if (customerQuickAdd is null)
        {
            return;
        }

        // Seed whichever field the typed value looks like; a rig that binds no phone check keeps it as the name.
        string searching = customerSearchTerm.Trim();
        bool looksLikePhone = searching.Length > 0 && looksLikeAPhone?.Invoke(searching) == true;
        // Name and phone go through their setters, so each notifies its property and the Add
        // enablement, and also clears a standing refusal.
        CustomerQuickAddName = looksLikePhone ? string.Empty : NameCasing.Apply(searching);
        CustomerQuickAddError = string.Empty;
        CustomerQuickAddPhone = looksLikePhone ? searching : string.Empty;
        // Group choices are fetched once here, on opening, and an unbound source gives an empty
        // list.
        customerQuickAddGroupOptions = customerGroupChoices?.Invoke() ?? Array.Empty<PickerOption>();
        CustomerQuickAddGroup = null;
        IsCustomerQuickAddOpen = true;
        Refresh();
    }

    /// <summary>Cancel the inline add row.</summary>
    public void CancelQuickAddCustomer()
    {
        CloseCustomerQuickAdd();
        Refresh();
    }

    /// <summary>
    /// A group key counts only as a Guid or a string that parses as one; any other key, or no
    /// option, means the new customer joins no group.
    /// </summary>
    private static Guid? GroupUidOf(PickerOption? option) =>
        option?.Key switch
        {
            Guid value => value,
            string text when Guid.TryParse(text, out Guid parsed) => parsed,
            _ => null,
        };

    private void CloseCustomerQuickAdd()
    {
        IsCustomerQuickAddOpen = false;
        CustomerQuickAddName = string.Empty;
        CustomerQuickAddError = string.Empty;
        CustomerQuickAddPhone = string.Empty;
        CustomerQuickAddGroup = null;
    }

    /// <summary>Enter on the highlighted row: hands the choice through — attach onto the sale, or pipe it back into another sale's registration.</summary>
    public void ChooseCustomer(CounterCustomerViewModel customer)
    {
        // The picker closes first on both paths, so a sink that opens its own overlay lands on a
        // closed picker.
        CloseCustomerPicker();

        // Another sale's registration: hand the choice back through the sink and keep THIS
        // sale's customer untouched.
        Action<CounterCustomerViewModel>? sink = customerChosenSink;
        // A bound sink is used only once; it is cleared before the call so a later pick attaches
        // to this sale again.
        if (sink is not null)
        {
            customerChosenSink = null;
            sink(customer);
            return;
        }

        // The picked customer's prices apply to the cart; lines they lowered to the MRP are announced
        // and the open search re-prices.
        Guid before = cart.CustomerUid;
        chosenCustomer = customer;
        customers?.SetCustomer(customer.Uid, customer.Name);
        SayMrpLoweredByCustomer();
        RepriceOpenSearch();

        CustomerNote = customer.Note;
        IsCustomerCreditBlocked = customer.IsCreditBlocked;
        ReopenTenderIfCustomerChanged(before);
    }

    // The one owner of the tender identity rule: a DIFFERENT CUSTOMER after tenders voids them
    // (`ReplaceTenderAsync`, below). Precondition: apply the new customer to the cart BEFORE asking.
    private void ReopenTenderIfCustomerChanged(Guid before)
    {
        PaymentViewModel? stale = Payment;
        // A pick that leaves the customer uid unchanged, including guest to guest, keeps the open
        // tender untouched.
        if (stale is null || cart.CustomerUid == before)
        {
            return;
        }

        // The stale tender is frozen SYNCHRONOUSLY, before any await — so its buttons and
        // number keys are dead the instant the switch lands.
        stale.FreezeForCustomerChange();
        // Fire-and-forget: the counter does not wait for the replacement, and the stale tender is
        // already frozen above, so nothing can be paid on it meanwhile.
        _ = ReplaceTenderAsync(stale);
    }

    private async Task ReplaceTenderAsync(PaymentViewModel stale)
    {
        try
        {
            Func<Task>? changed = stale.CustomerChanged;
            // The tender's own customer-change handler runs only when no tenders have been taken;
            // with tenders recorded, the frozen payment is just closed in the finally block.
            if (changed is not null && !stale.HasTenders)
            {
                await changed();
            }
        }
        finally
        {
            // Only this exact payment, still on top as the payment overlay, is closed; if a newer
            // payment replaced it or another overlay sits above it, nothing is escaped.
            if (ReferenceEquals(Payment, stale) && layers.Top is SalesOverlayKind.Payment)
            {
                // THIS payment (the identity check) lost its basis: close it silently.
                Escape();
            }
        }
    }

    /// <summary>Clear the counter back to the anonymous state.</summary>
    public void ChooseAnonymousCustomer()
    {
        Action<CounterCustomerViewModel>? sink = customerChosenSink;
        if (sink is not null)
        {
            customerChosenSink = null;
            CloseCustomerPicker();
            // A default customer value tells the other sale's registration that the guest was
            // chosen.
            sink(default);
            return;
        }

        Guid before = cart.CustomerUid;
        ResetCustomerToAnonymous();
        CloseCustomerPicker();
        ReopenTenderIfCustomerChanged(before);
    }

    // The guest state in one place: no customer, no note, no credit block.
    private void ResetCustomerToAnonymous()
    {
        customers?.SetCustomer(Guid.Empty, string.Empty);
        SayMrpLoweredByCustomer();
        RepriceOpenSearch();
        CustomerNote = string.Empty;
        IsCustomerCreditBlocked = false;
    }

    /// <summary>The sale boundary: a COMPLETED sale resets the selected party to the neutral GUEST state
    /// ([ResetCustomerToAnonymous]); an INCOMPLETE one leaves it. A no-op re-broadcast when already guest is harmless.</summary>
    public void ResetCustomerAfterSale(SaleCompletionResult completion)
    {
        if (!completion.IsReadyForNextCustomer)
        {
            return; // the sale did not complete — the customer stays selected so the cashier can fix it.
        }

        // Undo history is cleared before the reset, so the customer change is not left as an
        // undoable step.
        ResetUndoHistory(); // the finalised cart is gone: undo history is meaningless for the next sale.
        ResetCustomerToAnonymous();
    }

    /// <summary>The HOLD boundary — the same outcome as [ResetCustomerAfterSale] for a successful hold:
    /// the undo history clears and the selected party resets to the neutral GUEST state.</summary>
    public void ResetCustomerAfterHold()
    {
        ResetUndoHistory(); // the held cart is suspended: undo history isn't meaningful for the next sale.
        ResetCustomerToAnonymous();
    }

    /// <summary>Close the customer search overlay.</summary>
    public void CloseCustomerPicker()
    {
        // Escape runs only when the picker is the open overlay, so closing an already closed
        // picker never pops another layer.
        if (IsCustomerPickerOpen)
        {
            Escape();
        }

        Refresh();
    }

    /// <summary>Fire the owner's explicit "+ Add customer / + Save" command.</summary>
    public async Task CreateCustomerFromSearchAsync(CancellationToken cancellationToken = default)
    {
        Func<string, string, Guid?, Task<CounterCustomerViewModel?>>? quickAdd = customerQuickAdd;
        // Nothing is sent without a quick-add host or with both fields blank after trimming; blank fields are said why.
        if (quickAdd is null || !CanSaveQuickAddCustomer)
        {
            if (quickAdd is not null) ReportCustomerQuickAddRefusal(Localiser.Text(CustomersStringKeys.RefusedNameOrPhone));
            return;
        }

        // Values are trimmed before the host sees them, so "  Ann  " is saved as "Ann".
        CounterCustomerViewModel? created = await quickAdd(CustomerQuickAddName.Trim(), CustomerQuickAddPhone.Trim(),
            GroupUidOf(CustomerQuickAddGroup));
        // A null result leaves the add row open with what was typed, and only the match list is
        // refreshed.
        if (created is not null)
        {
            // The row closes before choosing so the new customer is attached, or handed to the
            // sink, with no add row left open.
            CloseCustomerQuickAdd();
            ChooseCustomer(created.Value);
            return;
        }

        RefreshCustomerMatches();
        Refresh();
    }

    // The landing set: the page the lookup returns, capped to three shown rows.
    private void RefreshCustomerMatches()
    {
        CustomerMatches.Clear();

        // No customers source (no hook bound): the column stays blank.
        Func<string, int, IReadOnlyList<CounterCustomerViewModel>>? lookup = customerLookup;
        if (lookup is not null)
        {
            // The lookup is asked for a full page, but only the first three matches are shown.
            foreach (CounterCustomerViewModel match in lookup(customerSearchTerm, CounterCustomerPageSize).Take(3))
            {
                CustomerMatches.Add(match);
            }
        }

        // Each refresh puts the highlight back on the first row, even when the list is empty.
        SelectedCustomerIndex = 0;
        Notify(nameof(SelectedCustomerIndex));
        Notify(nameof(IsAddRowHighlighted));

        // The empty state: the no-matches sentence for a typed query, the prompt otherwise.
        CustomerPickerEmptyMessage = Localiser.Text(
            customerSearchTerm.Trim().Length > 0 ? CustomersStringKeys.CounterNoMatches : CustomersStringKeys.CounterPrompt);
    }

    private void RefreshSalesperson()
    {
        if (salesperson is null)
        {
            return;
        }

        // Takes the cart refresh FIRST so the picker refresh reads an up-to-date model.
        salesperson.OnCartRefreshed();
        salesperson.Refresh();
    }

    private void ReleaseUnpaidBill()
    {
        UnpaidBill = null;
        Notify(nameof(UnpaidBill));
    }

    /// <summary>Runs a routed shortcut/ribbon command: the counter's own commands here, every other command through the uniform launcher.</summary>
    private void Execute(SalesCommand command, UserActor acting)
    {
        switch (command)
        {
            case SalesCommand.UndoLastAction:
                Undo();
                return;
            case SalesCommand.ShortcutGuide:
                // The guide is rebuilt on every open with rights as of NOW.
                Guide.RebuildFor(acting.Permissions);
                OpenOverlay(SalesOverlayKind.ShortcutGuide);
                return;
            case SalesCommand.ProductSearch:
                RequestEntryFocus();
                return;
            case SalesCommand.SwitchSearchMode:
                CycleSearchMode();
                return;
            case SalesCommand.NextCartLine:
                MoveSelection(1);
                return;
            case SalesCommand.PreviousCartLine:
                MoveSelection(-1);
                return;
            case SalesCommand.MoreActions:
                OpenMoreActions(acting);
                return;
            default:
                // Every other command runs through the uniform launcher.
                Raise(command);
                return;
        }
    }

    /// <summary>Runs the counter command a pressed chord resolves to for the acting user, or opens payment on the method
    /// whose tender chord it is; false when it is neither, so the key goes on to the focused control.</summary>
    public bool RunShortcut(ShortcutChord chord)
    {
        var acting = actors.BeginActionAs();
        var command = router.Resolve(chord, acting);
        if (command != SalesCommand.None)
        {
            Execute(command, acting);
            return true;
        }

        // A key the person's rights refuse says so in words; the router has recorded the refusal, and no approval is offered.
        if (router.Bindings.FirstOrDefault(each => each.Chord == chord && each.Scope is ShortcutScope.Counter or ShortcutScope.Everywhere)
            is { RequiredPermission: { } needed } refused && !acting.Permissions.Has(needed))
        {
            RaiseToast(SalesToastKind.LockedAction, Localiser.Text(SalesEntryStringKeys.KeyNotPermitted,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["command"] = Localiser.Text(SalesText.KeyFor(refused.Command)) }), StatusAlertSeverity.Warning);
            return true;
        }

        if (router.ResolveTenderMethod(chord, acting) is not { } method) return false;
        Raise(SalesCommand.OpenPayment, method);
        return true;
    }

    /// <summary>Fire a routed command from a view — the exchange toolbar's verbs ride this.</summary>
    public void RequestCommand(SalesCommand command) => Raise(command, Guid.Empty);

    /// <summary>Speaks quantities in packs; built on first use.</summary>
    public PackText PackWords => packWords ??= new PackText(Localiser, Formatter, sellingUnits);

    /// <summary>Say the refusal that just landed: the pack words for a pack shortfall, otherwise the verdict's sentence.</summary>
    private void SayPackRefusal()
    {
        // The feedback is read once here, so every branch speaks about the same entry.
        ProductEntryFeedback feedback = lastEntryFeedback;

        // The cap notice speaks on EVERY successful add, priced lines included; a refusal sentence below
        // may then replace it.
        SayMrpCapped();

        // A pricing refusal outranks the cart verdict.
        if (feedback.PricingRefusal is { } pricingVerdict && SalesText.KeyFor(pricingVerdict) is { } pricingKey)
        {
            RaiseToast(SalesToastKind.PackOutcome, Localiser.Text(pricingKey), StatusAlertSeverity.Warning);
            return;
        }

        SayEntryRefusal(feedback);
        // All three figures and the pack levels must be present for the pack wording; any missing
        // one drops to the plain stock sentence below.
        if (feedback.CartRefusal is CartEntryVerdict.RefusedNegativeStock
            && feedback.RequiredQuantity is { } required
            && feedback.AvailableQuantity is { } available
            && feedback.AvailableBreakdown is { } levels)
        {
            RaiseToast(SalesToastKind.PackOutcome, PackWords.Refusal(required, available, levels), StatusAlertSeverity.Warning);
            return;
        }

        if (feedback.CartRefusal == CartEntryVerdict.RefusedNegativeStock)
        {
            SayStockRefusal(feedback.RefusedProductName, feedback.AvailableQuantity, feedback.RequiredQuantity, batch: feedback.RefusedBatchNo);
        }
    }

    /// <summary>Say the stock refusal: in pack words when the levels are known, otherwise with plain figures.</summary>
    public void SayStockRefusal(string product, Quantity? available, Quantity? required, PackBreakdownResult? levels = null, string? batch = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        string text;
        // Pack wording needs the levels and both quantities; without levels the plain figures are
        // used. A line short in its chosen batch names that batch, or speaks of its lot when the lot has no number.
        if (batch is not null && available is { } inBatch && required is { } taken)
        {
            text = Localiser.Text(
                batch.Length > 0 ? SalesEntryStringKeys.StockRefusedBatch : SalesEntryStringKeys.StockRefusedLot,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["batch"] = batch, ["available"] = QuantityOrEmpty(inBatch), ["need"] = QuantityOrEmpty(taken) });
        }
        else if (levels is not null && required is { } wanted && available is { } inStock)
        {
            text = PackWords.Refusal(wanted, inStock, levels);
        }
        else if (available is { } plain && required is { } need && plain.ToDecimal() > 0m)
        {
            text = Localiser.Text(
                SalesEntryStringKeys.StockRefusedShort,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["available"] = QuantityOrEmpty(plain), ["need"] = QuantityOrEmpty(need) });
        }
        else if (available is { } onHand)
        {
            text = Localiser.Text(
                SalesEntryStringKeys.StockRefusedOut,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["available"] = QuantityOrEmpty(onHand) });
        }
        else
        {
            text = Localiser.Text(SalesEntryStringKeys.StockRefusedUnknown, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product });
        }

        RaiseToast(SalesToastKind.StockRefused, text, StatusAlertSeverity.Warning);
    }

    /// <summary>Say the cap notice in its own voice. No-op when nothing was capped.</summary>
    public void SayMrpCapped()
    {
        // Any minimum-lifted notice is said first, whether or not the price was capped.
        SayMinimumLifted();
        if (lastEntryFeedback.MrpCapped is not { } capped)
        {
            return;
        }

        RaiseToast(
            SalesToastKind.PackOutcome,
            Localiser.Text(
                SalesEntryStringKeys.MrpCapped,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = capped.ProductName,
                    ["mrp"] = SalesText.Amount(Formatter, capped.Mrp),
                    ["price"] = SalesText.Amount(Formatter, capped.Price),
                }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say the customer's MRP lowering: one toast per lowered line, when the customer is set or cleared.</summary>
    private void SayMrpLoweredByCustomer()
    {
        // An empty lowered set says nothing, so clearing a customer with no capped lines stays
        // silent.
        foreach (MrpCappedLine capped in cart.MrpLoweredByCustomer)
        {
            RaiseToast(
                SalesToastKind.PackOutcome,
                Localiser.Text(
                    SalesEntryStringKeys.MrpCapped,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["product"] = capped.ProductName,
                        ["mrp"] = SalesText.Amount(Formatter, capped.Mrp),
                        ["price"] = SalesText.Amount(Formatter, capped.Price),
                    }),
                StatusAlertSeverity.Warning);
        }
    }

    /// <summary>Say the above-MRP refusal on the counter toast.</summary>
    public void SayAboveMrp(string product, Money mrp)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.PackOutcome,
            Localiser.Text(
                SalesEntryStringKeys.MrpPriceRefused,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["mrp"] = SalesText.Amount(Formatter, mrp) }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say the counted-unit outcome on the counter toast: a device-countable line's quantity stays at ONE, so the owner learns why the quantity did not count up.</summary>
    public void SayDeviceIsOne(string product)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.StockRefused,
            Localiser.Text(SalesEntryStringKeys.SerialOnePiece, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say the sale-discount guard's refusal: a line change against a standing whole-bill discount.</summary>
    public void SayBillDiscountBlocksChange()
    {
        RaiseToast(SalesToastKind.BillDiscountBlocked, Localiser.Text(SalesEntryStringKeys.BillDiscountBlocksChange), StatusAlertSeverity.Warning);
    }

    /// <summary>Say the per-line discount guard's refusal for a product that does not allow a discount.</summary>
    public void SayDiscountProhibited(string product)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.DiscountRefused,
            Localiser.Text(SalesEntryStringKeys.DiscountProhibited, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say that an approved whole-bill discount could not be applied.</summary>
    public void SayDiscountApprovalNotApplied()
    {
        RaiseToast(
            SalesToastKind.DiscountRefused,
            Localiser.Text(SalesEntryStringKeys.DiscountApprovalNotApplied),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say a change this selling line does not accept — quantity and line-discount attempts alike, one fact.</summary>
    public void SayPriceChangeNotAllowed(string product)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.PriceRefused,
            Localiser.Text(SalesEntryStringKeys.PriceChangeNotAllowed, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say that the bill discount was dropped together with the last line.</summary>
    public void SayBillDiscountDropped(Money amount)
    {
        RaiseToast(
            SalesToastKind.BillDiscountDropped,
            Localiser.Text(
                SalesEntryStringKeys.BillDiscountDroppedWithLastLine,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = SalesText.Amount(Formatter, amount) }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say that the line is sold at its minimum price.</summary>
    public void SaySoldAtMinimum(string product, Money minimum)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.PriceRefused,
            Localiser.Text(
                SalesEntryStringKeys.MinimumSoldAt,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product, ["minimum"] = SalesText.Amount(Formatter, minimum) }),
            StatusAlertSeverity.Warning);
    }

    /// <summary>Say the below-minimum refusal for the product.</summary>
    public void SayBelowMinimumRefused(string product)
    {
        ArgumentNullException.ThrowIfNull(product);
        RaiseToast(
            SalesToastKind.PriceRefused,
            Localiser.Text(SalesEntryStringKeys.MinimumRefused, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product }),
            StatusAlertSeverity.Warning);
    }
}
