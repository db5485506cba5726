using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Documents;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Counter's view-model. It holds what is on screen, translates a keystroke into a
/// call on the cart, and decides which <i>surface</i> is showing.
/// </summary>
#pragma warning disable CA1515

public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, IApprovalSurface,
    IProductSearchSurface, IDisposable, IFindProductHost
{
    /// <summary>
    /// The Totals ladder's rows in order. The item and invoice discount rows carry their
    /// share of the line subtotal; the group discount row names the customer's group.
    /// </summary>
    public static IReadOnlyList<TotalsRowViewModel> BuildLadder(
        ILocaliser localiser,
        IValueFormatter formatter,
        DocumentTotals totals,
        TotalsLadderParts parts)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(parts);

        // A caller may supply its own item-discount figure; otherwise the document's total
        // discounts stand in for it. The same value feeds both the row and its share, so the two
        // always agree.
        var itemDiscounts = parts.ItemDiscounts ?? totals.Discounts;
        var itemShare = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["percent"] = ShareOfSubtotal(formatter, itemDiscounts, totals),
        };
        // Without an invoice discount the row gets no share arguments rather than a zero share.
        Dictionary<string, string>? invoiceShare = parts.InvoiceDiscount is { } invoiceDiscount
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["percent"] = ShareOfSubtotal(formatter, invoiceDiscount, totals),
            }
            : null;
        var group = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["group"] = parts.CustomerGroup?.GroupName ?? string.Empty,
            ["percent"] = formatter.Percent((parts.CustomerGroup?.ScaledPercentage ?? 0) / 1_000_000m),
        };

        // The order of this list is the order the ladder shows on screen, from subtotal down to
        // outstanding. Only the Total row passes true for its second flag.
        return
        [
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsSubtotal, totals.LineSubtotal, true, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsItemDiscounts, itemDiscounts, true, false, itemShare),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsMrpDiscount, parts.MrpDiscount, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsInvoiceDiscount, parts.InvoiceDiscount, false, false, invoiceShare),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsGroupDiscount, parts.GroupDiscount, false, false, group),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsPromotions, parts.Promotions, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsTaxable, parts.TaxableAmount, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsTax, totals.Taxes, true, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsServiceCharge, parts.ServiceCharge, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsDeliveryCharge, parts.DeliveryCharge, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsRoundOff, totals.RoundOff, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsTotal, totals.Total, true, true, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsAmountReceived, parts.AmountReceived, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsChangeDue, parts.ChangeDue, false, false, null),
            new TotalsRowViewModel(localiser, formatter, StringKeys.SalesTotalsOutstanding, parts.Outstanding, false, false, null),
        ];
    }

    // A discount's share of the line subtotal, as a percentage; zero over an empty subtotal.
    private static string ShareOfSubtotal(IValueFormatter formatter, Money discount, DocumentTotals totals)
    {
        // A zero subtotal would make the division below throw, so an empty cart shows a zero share
        // and no exception.
        if (totals.LineSubtotal.ScaledUnits == 0L)
        {
            return formatter.Percent(0m);
        }
        // Discounts are carried as negative Money, so the leading minus turns the share positive.
        // For example, -50 against a subtotal of 400 gives 0.125, which the formatter shows as a
        // percentage. A positive amount in that row would show as a negative share.
        var share = -discount.ToDecimal() / totals.LineSubtotal.ToDecimal();
        return formatter.Percent(share);
    }

    // The Counter's customer surface: the picker's matches and query, the badge, and the
    // open/close handling that drives the cart.

    /// <summary>True while the customer surface is open.</summary>
    public bool IsCustomerPickerOpen => layers.Top is SalesOverlayKind.CustomerSearch
        && !IsCustomerQuickAddOpen;

    /// <summary>The customer checkpoint's own heading.</summary>
    public string CustomerPickerHeading { get; private set; } = string.Empty;

    /// <summary>The picker's own label for its search box.</summary>
    public string CustomerSearchLabel { get; private set; } = string.Empty;

    /// <summary>The control that clears the selected customer.</summary>
    public string CustomerRemoveLabel { get; private set; } = string.Empty;

    /// <summary>Whether a selected customer can be removed from this cart.</summary>
    public bool CanRemoveCustomer => !string.IsNullOrWhiteSpace(cart.CustomerDisplayName);

    /// <summary>The caption on the picker's add row.</summary>
    public string QuickAddCustomerLabel { get; private set; } = string.Empty;

    /// <summary>The name field's display label.</summary>
    public string CustomerQuickAddNameLabel { get; private set; } = string.Empty;

    /// <summary>The phone field's display label.</summary>
    public string CustomerQuickAddPhoneLabel { get; private set; } = string.Empty;

    /// <summary>The save control's caption.</summary>
    public string CustomerQuickAddSaveLabel { get; private set; } = string.Empty;

    /// <summary>The Quick Add surface's own heading.</summary>
    public string CustomerQuickAddHeading => Localiser.Text(CustomersStringKeys.CounterQuickAddHeading);

    /// <summary>The group field's separate label, beside the name and phone labels.</summary>
    public string CustomerQuickAddGroupLabel => Localiser.Text(CustomersStringKeys.GroupLabel);

    /// <summary>The group field's inside placeholder.</summary>
    public string CustomerQuickAddGroupPlaceholder => Localiser.Text(CustomersStringKeys.GroupPlaceholder);

    /// <summary>The group field's no-results wording; when no group exists at all, says so instead.</summary>
    public string CustomerQuickAddGroupNoResults => Localiser.Text(
        customerQuickAddGroupOptions.Count == 0
            ? CustomersStringKeys.GroupNoneExist
            : PickerBoxStringKeys.NoResults);

    /// <summary>The group field's clear control.</summary>
    public string CustomerQuickAddGroupClear => Localiser.Text(
        PickerBoxStringKeys.Clear,
        new Dictionary<string, string> { ["field"] = CustomerQuickAddGroupLabel });

    /// <summary>The picker's hint line while the operator is searching.</summary>
    public string CustomerSelectHint => Localiser.Text(CustomersStringKeys.CounterSelectHint);

    /// <summary>The explicit list-mode control.</summary>
    public string CustomerSelectLabel => Localiser.Text(CustomersStringKeys.CounterSelect);

    /// <summary>The Quick Add surface's own cancel control name.</summary>
    public string CustomerQuickAddCancelLabel { get; private set; } = string.Empty;

    /// <summary>The Quick Add surface's status slot at rest.</summary>
    public string CustomerQuickAddPrompt { get; private set; } = string.Empty;

    /// <summary>The picker's empty-result caption.</summary>
    public string CustomerPickerEmptyMessage { get; private set; } = string.Empty;

    /// <summary>True when a search returned no matches.</summary>
    public bool IsCustomerPickerEmpty => CustomerMatches.Count == 0;

    /// <summary>The matching customers, with their captions already localised.</summary>
    public ObservableCollection<CounterCustomerViewModel> CustomerMatches { get; } = new();

    /// <summary>The side panel's customer: the one last chosen, while the sale is still theirs; none for the walk-in.</summary>
    public IReadOnlyList<CounterCustomerViewModel> SaleCustomer =>
        chosenCustomer.Uid != Guid.Empty && chosenCustomer.Uid == cart.CustomerUid ? [chosenCustomer] : [];

    /// <summary>The zero-based row the picker's keyboard cursor is on; Enter selects it.</summary>
    public int SelectedCustomerIndex { get; set; }

    /// <summary>True when the cursor is on the trailing add row rather than a result.</summary>
    public bool IsAddRowHighlighted => SelectedCustomerIndex == CustomerMatches.Count;

    /// <summary>Moves the cursor through the results plus the add row, clamped.</summary>
    public bool MoveCustomerSelection(int delta)
    {
        if (!IsCustomerPickerOpen)
        {
            return false;
        }
        // The upper bound is Count, not Count - 1, because the position one past the last match is
        // the trailing add row. With no matches at all the cursor can only sit on the add row.
        SelectedCustomerIndex = Math.Clamp(SelectedCustomerIndex + delta, 0, CustomerMatches.Count);
        // The index is a plain auto-property with no change notice of its own, so both it and the
        // derived add-row flag are raised here.
        Notify(nameof(SelectedCustomerIndex));
        Notify(nameof(IsAddRowHighlighted));
        return true;
    }

    /// <summary>Selects the highlighted row, or opens Quick Add from the add row.</summary>
    public void ChooseSelectedCustomer()
    {
        // The add row is checked first because its index equals Count and would fail the range
        // check below.
        if (IsAddRowHighlighted)
        {
            BeginQuickAddCustomer();
            return;
        }
        // The range check keeps an index set from outside from throwing on the collection indexer.
        if (SelectedCustomerIndex >= 0 && SelectedCustomerIndex < CustomerMatches.Count)
        {
            ChooseCustomer(CustomerMatches[SelectedCustomerIndex]);
        }
    }

    /// <summary>The picker's query, set as the operator types.</summary>
    public string CustomerSearchTerm
    {
        get => customerSearchTerm;
        set
        {
            // A null from the binding is stored as empty, so the search and later string work
            // never see null.
            customerSearchTerm = value ?? string.Empty;
            // The matches are rebuilt before Refresh, so the refreshed properties, such as the
            // empty flag, read the new result set.
            RefreshCustomerMatches();
            Refresh();
        }
    }

    /// <summary>The selected customer's note, or the empty string.</summary>
    public string CustomerNote { get; private set; } = string.Empty;

    /// <summary>True when the selected customer has a note.</summary>
    public bool HasCustomerNote => CustomerNote.Length > 0;

    /// <summary>True when the selected customer is owing more than the register lets stand.</summary>
    public bool IsCustomerCreditBlocked { get; private set; }

    /// <summary>The customer's credit badge text, or the empty string.</summary>
    public string CustomerCreditBadge { get; private set; } = string.Empty;

    /// <summary>
    /// Opens the Held Orders surface with <paramref name="list"/> as its source and
    /// <paramref name="resume"/>/<paramref name="discard"/>/<paramref name="askToClearAll"/>
    /// as what resuming, discarding and clearing all do.
    /// </summary>
    public void OpenHeldOrders(
        Func<IReadOnlyList<HeldOrderSummary>> list,
        Func<Guid, Task> resume,
        Func<Guid, string, Task> discard,
        Func<Task> askToClearAll)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(resume);
        ArgumentNullException.ThrowIfNull(discard);
        ArgumentNullException.ThrowIfNull(askToClearAll);

        heldList = list;
        heldResume = resume;
        heldDiscard = discard;
        heldAskToClearAll = askToClearAll;
        // The outcome message and search box are reset on every open, so a message from an earlier
        // session does not linger. They are reset before the list is rebuilt so the filter sees an
        // empty query.
        heldOutcome = string.Empty;
        heldSearchTerm = string.Empty;
        RefreshHeldBaskets();
        OpenOverlay(SalesOverlayKind.HeldOrders);
        Refresh();
    }

    /// <summary>Resumes the named held basket.</summary>
    public void ResumeHeldBasket(Guid uid)
    {
        if (heldResume is { } go)
        {
            // Only the task is kept; nothing is awaited here. A call made before OpenHeldOrders
            // has no delegate and does nothing.
            PendingCommand = go(uid);
        }
    }

    /// <summary>Discards the named held basket.</summary>
    public void DiscardHeldBasket(Guid uid)
    {
        if (heldDiscard is { } discard)
        {
            // Discarding from this list always passes an empty reason.
            PendingCommand = discard(uid, string.Empty);
        }
    }

    /// <summary>Asks to clear every held basket.</summary>
    public void AskToClearAllHeldBaskets()
    {
        if (heldAskToClearAll is { } clearAll)
        {
            PendingCommand = clearAll();
        }
    }

    /// <summary>Reports what a hold did: permission denied short-circuits, any other outcome names its reference.</summary>
    public void ReportHold(GuardVerdict guard, HeldOrderOutcome outcome)
    {
        // A denied guard wins over any verdict the outcome carries. Unknown verdicts also fall
        // back to the not-permitted message.
        heldOutcome = guard != GuardVerdict.Executed
            ? Localiser.Text(SalesEntryStringKeys.HeldNotPermitted)
            : outcome.Verdict switch
            {
                HeldOrderVerdict.Applied => Localiser.Text(SalesEntryStringKeys.HeldSaved, new Dictionary<string, string>
                {
                    ["reference"] = outcome.Summary is { Name.Length: > 0 } named ? named.Name : outcome.Summary?.Reference ?? string.Empty,
                }),
                HeldOrderVerdict.NothingToHold => Localiser.Text(SalesEntryStringKeys.HeldNothingToHold),
                HeldOrderVerdict.NameRequired => Localiser.Text(SalesEntryStringKeys.HeldNameRequired),
                HeldOrderVerdict.ReferenceNotGranted =>
                    Localiser.Text(SalesEntryStringKeys.HeldReferenceNotGranted),
                HeldOrderVerdict.ReferenceExhausted =>
                    Localiser.Text(SalesEntryStringKeys.HeldReferenceExhausted),
                _ => Localiser.Text(SalesEntryStringKeys.HeldNotPermitted),
            };
        Refresh();
        // The toast counts as a success only when the guard allowed the hold and the hold
        // succeeded.
        RaiseToast(SalesToastKind.HeldOutcome, heldOutcome,
            Outcome(guard == GuardVerdict.Executed && outcome.Verdict == HeldOrderVerdict.Applied));
    }

    /// <summary>Reports what a resume did: on success clears the undo history and closes the list.</summary>
    public void ReportResume(HeldOrderVerdict verdict, HeldOrderSummary? summary)
    {
        heldOutcome = verdict switch
        {
            HeldOrderVerdict.Applied => Localiser.Text(SalesEntryStringKeys.HeldResumed, new Dictionary<string, string>
            {
                ["reference"] = summary is { Name.Length: > 0 } named ? named.Name : summary?.Reference ?? string.Empty,
            }),
            HeldOrderVerdict.CartNotEmpty => Localiser.Text(SalesEntryStringKeys.HeldCartNotEmpty),
            HeldOrderVerdict.AlreadyClaimed => Localiser.Text(SalesEntryStringKeys.HeldAlreadyClaimed),
            HeldOrderVerdict.RestoreFailed => Localiser.Text(SalesEntryStringKeys.HeldRestoreFailed),
            // A basket owned by another till, and no reachable coordination source.
            HeldOrderVerdict.OwnedByAnotherTill =>
                Localiser.Text(SalesEntryStringKeys.HeldOwnedByAnotherTill),
            HeldOrderVerdict.CoordinatorUnreachable =>
                Localiser.Text(SalesEntryStringKeys.HeldCoordinatorUnreachable),
            _ => Localiser.Text(SalesEntryStringKeys.HeldNotFound),
        };
        // After a failed resume the basket may still exist or may have been taken, so the list is
        // rebuilt. After a success the list is closed instead.
        if (verdict == HeldOrderVerdict.Applied)
        {
            // Resuming a held basket replaces the cart wholesale, so the operator's undo is
            // reset with it.
            ResetUndoHistory();
            // Escape is called only when the held list is the surface showing, so it does not
            // close some other surface.
            if (IsHeldOrdersOpen)
            {
                Escape();
            }
        }
        else
        {
            RefreshHeldBaskets();
        }
        Refresh();
        RaiseToast(SalesToastKind.HeldOutcome, heldOutcome, Outcome(verdict == HeldOrderVerdict.Applied));
    }

    /// <summary>Reports what a discard did and refreshes the list.</summary>
    public void ReportDiscard(HeldOrderVerdict verdict)
    {
        heldOutcome = verdict switch
        {
            HeldOrderVerdict.Applied => Localiser.Text(SalesEntryStringKeys.HeldDiscarded),
            HeldOrderVerdict.AlreadyClaimed => Localiser.Text(SalesEntryStringKeys.HeldAlreadyClaimed),
            _ => Localiser.Text(SalesEntryStringKeys.HeldNotPermitted),
        };
        RefreshHeldBaskets();
        Refresh();
        RaiseToast(SalesToastKind.HeldOutcome, heldOutcome, Outcome(verdict == HeldOrderVerdict.Applied));
    }

    /// <summary>Takes a refreshed held count.</summary>
    public void RefreshHeldCount(int count)
    {
        heldCount = count;
        Refresh();
    }

    /// <summary>
    /// Repopulates the visible basket rows from <see cref="allHeldBaskets"/>, narrowed by the
    /// current search box, and resets the keyboard cursor to the first match.
    /// </summary>
    private void RefreshFilteredHeldBaskets()
    {
        HeldBaskets.Clear();
        // The emptied list has no row under the cursor; saying so lets the first-row cursor set below reach the list
        // again even when it was already at the first row.
        SelectedHeldIndex = -1;
        Notify(nameof(SelectedHeldIndex));
        // Surrounding spaces are ignored, and a blank query shows every held basket.
        var term = heldSearchTerm.Trim();
        var matches = term.Length == 0
            ? allHeldBaskets
            : allHeldBaskets.Where(basket =>
                basket.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || basket.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase));
        foreach (var basket in matches)
        {
            HeldBaskets.Add(basket);
        }

        RecallCountText = Localiser.Text(SalesEntryStringKeys.RecallCount, new Dictionary<string, string>
        {
            ["count"] = HeldBaskets.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
        });
        // The cursor goes back to the first row after every filter, even when nothing matched.
        SelectedHeldIndex = 0;
        Notify(nameof(SelectedHeldIndex));
    }

    // The Counter's return and exchange surface: opening and closing the return
    // experience, the Return Reason checkpoint, and the side-by-side exchange composition
    // (returning lines, replacement cart, the settlement block).

    /// <summary>The return-and-exchange surface while the return experience is open; null otherwise.</summary>
    public ReturnFlowViewModel? ReturnFlow { get; private set; }

    /// <summary>True while the return surface is open.</summary>
    public bool IsReturnFlowOpen => ReturnFlow?.IsSurfaceVisible == true;

    /// <summary>True while an open return is settling an exchange rather than a plain return.</summary>
    public bool IsExchangeMode => ReturnFlow?.IsExchangeStep == true;

    /// <summary>True while the cart on screen is the ordinary one. Exactly one of <see cref="IsOrdinaryCart"/> and <see cref="IsExchangeMode"/> is true.</summary>
    public bool IsOrdinaryCart => !IsExchangeMode;

    /// <summary>Raised when the return surface opens or closes.</summary>
    public event EventHandler? ReturnFlowSurfaceChanged;

    /// <summary>
    /// Opens the return surface over the counter with <paramref name="flow"/>, closing any
    /// return already open.
    /// </summary>
    public void OpenReturnFlow(ReturnFlowViewModel flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        // A return already open is closed first, so its handlers are detached before the new
        // flow's handlers are attached. The handover does not steal focus.
        if (ReturnFlow is not null)
        {
            CloseReturnFlow(focusEntry: false);
        }
        ReturnFlow = flow;
        flow.CloseRequested += OnReturnFlowCloseRequested;
        flow.PropertyChanged += OnReturnFlowChanged;
        // The recorded keys belong to one return, so they are cleared whenever a flow is attached
        // or detached.
        exchangeFromSale.Clear();
        stepGate?.NoteTransition();
        layers.Open(SalesOverlayKind.Returns);
        returnSurfaceShown = true;
        Refresh();
        ReturnFlowSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes the return surface and, if asked, hands the keyboard back to the entry box.</summary>
    public void CloseReturnFlow(bool focusEntry = true)
    {
        var flow = ReturnFlow;
        if (flow is null)
        {
            return;
        }
        // The handlers are detached before ReturnFlow is cleared, so late events from the old flow
        // cannot reach this view-model.
        flow.CloseRequested -= OnReturnFlowCloseRequested;
        flow.PropertyChanged -= OnReturnFlowChanged;
        ReturnFlow = null;
        exchangeFromSale.Clear();
        // The surface layer is escaped only when it is on top. If it is not, another layer stays
        // open.
        if (layers.Top is SalesOverlayKind.Returns)
        {
            layers.Escape();
        }
        returnSurfaceShown = false;
        stepGate?.NoteTransition();
        Refresh();
        ReturnFlowSurfaceChanged?.Invoke(this, EventArgs.Empty);
        if (focusEntry)
        {
            RequestEntryFocus();
        }
    }

    /// <summary>Settles the exchange difference through the open return, if any.</summary>
    public void SettleExchangeDifference()
    {
        ReturnFlow?.SettleDifference();
    }

    /// <summary>
    /// Closes the return surface and opens the Completion surface over a returned sale,
    /// with no print action.
    /// </summary>
    public void OpenReturnCompletion(
        SaleCompletionResult completion,
        Money refunded,
        ReturnCompletionFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The return surface is closed without focusing the entry box, because the Completion
        // surface opens over it straight away.
        CloseReturnFlow(focusEntry: false);
        Completion = new CompletionViewModel(
            Localiser, Formatter, completion, refunded, CompletionDocuments,
            returned: facts,
            mainKeystroke: SalesText.Chord(Localiser, ChordFor(SalesCommand.NewSale)));
        layers.Open(SalesOverlayKind.Completion);
        stepGate?.NoteTransition();
        Refresh();
        CompletionSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the Completion surface over a reprinted sale; a sale that is not completed or
    /// has no receipt opens nothing.
    /// </summary>
    public void OpenReprintCompletion(SaleCompletionResult completion, ICompletionDocuments documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // Only a completed sale that has a receipt can be reprinted. Anything else returns before
        // any surface changes.
        var receipt = completion is { IsCompleted: true, Receipt: { } r } ? r : null;
        if (receipt is null)
        {
            return;
        }
        Completion = new CompletionViewModel(Localiser, Formatter, completion,
            Money.Zero(receipt.Totals.Total.Currency), documents,
            returned: null,
            mainKeystroke: SalesText.Chord(Localiser, ChordFor(SalesCommand.NewSale)));
        layers.Open(SalesOverlayKind.Completion);
        stepGate?.NoteTransition();
        Refresh();
        CompletionSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnReturnFlowCloseRequested(object? sender, EventArgs e)
    {
        CloseReturnFlow(focusEntry: true);
    }

    private void OnReturnFlowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The flow may already have been detached, and then this event is ignored.
        var flow = ReturnFlow;
        if (flow is null)
        {
            return;
        }

        // The Reason checkpoint is its own layer, opened and closed with the flow's picker.
        if (flow.IsReasonPickerOpen != IsReturnReasonOpen)
        {
            if (flow.IsReasonPickerOpen)
            {
                layers.Open(SalesOverlayKind.ReturnReason);
            }
            else if (layers.Top is SalesOverlayKind.ReturnReason)
            {
                layers.Escape();
            }
            Notify(nameof(IsReturnReasonOpen));
        }

        var shown = flow.IsSurfaceVisible;
        // Layers change only when visibility changes, so repeated property events do not stack
        // duplicate layers.
        if (shown != returnSurfaceShown)
        {
            returnSurfaceShown = shown;
            if (shown)
            {
                layers.Open(SalesOverlayKind.Returns);
            }
            else
            {
                if (layers.Top is SalesOverlayKind.Returns)
                {
                    layers.Escape();
                }
                // With no lines recorded yet, record the open sale's cart keys as the ones
                // the sale came in with.
                if (exchangeFromSale.Count == 0)
                {
                    foreach (var line in cart.Lines)
                    {
                        exchangeFromSale.Add(ExchangeKeyOf(line.ProductName, line.Sku));
                    }
                }
            }
            stepGate?.NoteTransition();
            Refresh();
            ReturnFlowSurfaceChanged?.Invoke(this, EventArgs.Empty);
            if (!shown)
            {
                RequestEntryFocus();
            }
            // After a visibility change the Refresh above has already run, so returning here
            // avoids a second one.
            return;
        }

        // While the surface shows, other flow changes need no Refresh of the counter. Once it is
        // hidden they may affect the visible exchange rows.
        if (!shown)
        {
            Refresh();
        }
    }

    // The stable cart-line key: name and SKU joined on the unit separator.
    private static string ExchangeKeyOf(string name, string sku) => name + '\u001F' + sku;

    // The commands a return refuses while it is open.
    private static bool ExchangeRefuses(SalesCommand command) => command is
        SalesCommand.SelectCustomer or SalesCommand.QuickAddCustomer or SalesCommand.DatedOffer or
        SalesCommand.VariantPicker or SalesCommand.OpenPayment or SalesCommand.ApplyDiscount or
        SalesCommand.StartReturn or SalesCommand.Total;

    /// <summary>The returning half's heading. Empty until a return opens.</summary>
    public string ExchangeReturningHeading { get; private set; } = string.Empty;

    /// <summary>The lines coming back.</summary>
    public IReadOnlyList<ReturningLineViewModel> ExchangeReturningLines { get; private set; } = Array.Empty<ReturningLineViewModel>();

    /// <summary>The replacement half's heading.</summary>
    public string ExchangeReplacementHeading { get; private set; } = string.Empty;

    /// <summary>The return-credit row's caption, or the empty string outside exchange.</summary>
    public string ExchangeReturnCreditLabel { get; private set; } = string.Empty;
    /// <summary>The return-credit row's amount text, or the empty string outside exchange.</summary>
    public string ExchangeReturnCreditText { get; private set; } = string.Empty;
    /// <summary>The replacement subtotal row's caption, or the empty string outside exchange.</summary>
    public string ExchangeSubtotalLabel { get; private set; } = string.Empty;
    /// <summary>The replacement subtotal row's amount text, or the empty string outside exchange.</summary>
    public string ExchangeSubtotalText { get; private set; } = string.Empty;
    /// <summary>The discount row's caption.</summary>
    public string ExchangeDiscountRowLabel { get; private set; } = string.Empty;
    /// <summary>The discount row's amount text, or the empty string when no discount applies.</summary>
    public string ExchangeDiscountRowText { get; private set; } = string.Empty;
    /// <summary>True when the discount row has an amount to show.</summary>
    public bool HasExchangeDiscountRow => ExchangeDiscountRowText.Length > 0;
    /// <summary>The tax row's caption, or the empty string outside exchange.</summary>
    public string ExchangeTaxLabel { get; private set; } = string.Empty;

    /// <summary>The tax row's amount text, or the empty string outside exchange.</summary>
    public string ExchangeTaxText { get; private set; } = string.Empty;

    /// <summary>The Returning list's count caption.</summary>
    public string ExchangeReturningCountText { get; private set; } = string.Empty;

    /// <summary>The Replacing list's count caption.</summary>
    public string ExchangeReplacingCountText { get; private set; } = string.Empty;

    /// <summary>The net total row's caption.</summary>
    public string ExchangeGrandLabel { get; private set; } = string.Empty;

    /// <summary>The net total row's amount text, or the empty string outside exchange.</summary>
    public string ExchangeGrandText { get; private set; } = string.Empty;

    /// <summary>The currency affix for the settlement amounts, or the empty string.</summary>
    public string ExchangeCurrencyAffix { get; private set; } = string.Empty;

    /// <summary>The settle-difference action's own text.</summary>
    public string SettleDifferenceLabel { get; private set; } = string.Empty;

    /// <summary>The settle-difference action's keystroke text, or the empty string.</summary>
    public string SettleDifferenceKeystroke { get; private set; } = string.Empty;

    /// <summary>True once the difference may be settled: the exchange step has run and nothing is mid-flight.</summary>
    public bool CanSettleDifference => ReturnFlow is { IsExchangeStep: true, IsBusy: false };

    /// <summary>The return flow's notice while in exchange mode; empty otherwise.</summary>
    public string ExchangeNotice => IsExchangeMode ? (ReturnFlow?.Notice ?? string.Empty) : string.Empty;

    /// <summary>True when there is an exchange notice to show.</summary>
    public bool HasExchangeNotice => ExchangeNotice.Length > 0;
}
