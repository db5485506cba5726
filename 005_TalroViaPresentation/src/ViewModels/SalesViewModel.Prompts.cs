using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The sales cart screen's display state, kept apart from the view so it is testable without
/// Avalonia.</summary>
public sealed partial class SalesViewModel : LocalisedViewModel, IVariantChoiceBindings, IApprovalSurface, IProductSearchSurface, IDisposable, IFindProductHost
{
    /// <summary>
    /// Rebuilds the quantity from a typed money amount, then rewrites that amount as what the
    /// quantity actually costs. The two can differ: the quantity is rounded to the unit's places,
    /// and the amount is recomputed under the cart's rounding mode. Both entry fields change
    /// together here.
    /// </summary>
    private void RecomputeQuantityFromAmount()
    {
        // The recomputing flag guards against re-entry: writing one entry field can call back into
        // this recompute, and without the guard each write would start the next one. With no
        // quantity prompt open there is no unit price to divide by, so the method does nothing.
        if (recomputing || QuantityPrompt is not { } prompt)
        {
            return;
        }

        // Setting the flag before the writes and clearing it in finally means an exception from
        // the money or formatting calls cannot leave it stuck. A stuck flag would silence every
        // later recompute.
        recomputing = true;
        try
        {
            // Only digits and a decimal point are read, in the invariant culture, so a sign,
            // grouping separators or a locale comma make the entry unreadable. The typed amount is
            // cut toward zero to the currency's places before use. For example, 3.456 with two
            // places becomes 3.45, never 3.46.
            decimal? quantity = decimal.TryParse(quantityAmountEntry.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
                ? MeasuredCapture.QuantityForAmount(
                    prompt.UnitPrice,
                    Money.FromDecimal(decimal.Round(amount, prompt.UnitPrice.Currency.DecimalPlaces, MidpointRounding.ToZero), prompt.UnitPrice.Currency),
                    prompt.Unit.DecimalPlaces)
                : null;
            // An unreadable amount clears the quantity but leaves the typed amount as it stands,
            // so the cashier can keep editing it.
            if (quantity.HasValue)
            {
                // The quantity is written with exactly the unit's decimal places, in invariant
                // form. With three places, 1.5 shows as "1.500".
                quantityEntry = quantity.Value.ToString($"F{prompt.Unit.DecimalPlaces}", CultureInfo.InvariantCulture);
                // The amount is replaced with the price of the rounded quantity, not left as
                // typed, so the two fields always agree. Typing 10.00 against a unit price of 3.00
                // gives a quantity of about 3.333, and the amount then shows what 3.333 units cost
                // under the cart's rounding.
                quantityAmountEntry = Formatter.Editable(MeasuredCapture.AmountFor(prompt.UnitPrice, quantity.Value, cart.RoundingMode));
            }
            else
            {
                quantityEntry = string.Empty;
            }
        }
        finally
        {
            recomputing = false;
        }
    }

    /// <summary>Raised with the capture a prompt has opened, so the host listens as the barber writes.</summary>
    public event System.EventHandler<CartCaptureKind>? CaptureOpened;

    /// <summary>Raised when the focused prompt answers with a message — a scan that attaches, a code the host
    /// completes off its own thread, a refusal worth the cashier's eye — so the host shows it as a toast and
    /// the cashier's glance lands on the held focus, not on a result that features that panel.</summary>
    public event System.EventHandler<SalesToastMessage>? ToastRaised;

    /// <summary>
    /// Order matters here. The last submission's feedback is taken before the prompts are synced,
    /// the panels are synced before the refresh renders them, and focus returns to the entry last.
    /// </summary>
    public void ShowCounterPrompts()
    {
        lastEntryFeedback = entry.LastSubmission;
        SyncCounterPrompts();
        Refresh();
        RequestEntryFocus();
    }

    /// <summary>Brings the panels in step with what the entry desk holds — the counter's own rules, rendered
    /// here. This is a door beside the controller's own pathway in its host, not an addition to it: every
    /// write still lands in entry.Submit, and this only looks.</summary>
    private void SyncCounterPrompts()
    {
        // Variant, batch and serial panels are synced before the quantity prompt is decided, so
        // the quantity branch sees the layer stack they leave.
        SyncVariantChoices();
        SyncBatchChoices();
        SyncSerialPrompt();
        // A pending quantity that counts whole items goes to the add-count path. Any other pending
        // quantity opens the measured quantity prompt.
        if (entry.PendingQuantity is { IsCount: true } counting)
        {
            OpenAddCount(counting);
        }
        else if (entry.PendingQuantity is { } prompt)
        {
            QuantityPrompt = prompt;
            // Both entry fields are cleared straight through their backing fields, without raising
            // change notice. Each pending quantity therefore starts blank, and the
            // amount-to-quantity recompute is not triggered.
            quantityEntry = string.Empty;
            quantityAmountEntry = string.Empty;
            SetQuantityRefusal(string.Empty);
            QuantityUnitPriceText = Localiser.Text(SalesEntryStringKeys.QuantityPerUnit, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = SalesText.Amount(Formatter, prompt.UnitPrice), ["unit"] = prompt.UnitAbbreviation });
            // The check is taken before Open, so CaptureOpened fires only on a real opening. A
            // re-sync while the prompt is already on top does not announce a second capture.
            var opening = layers.Top != SalesOverlayKind.QuantityPrompt;
            layers.Open(SalesOverlayKind.QuantityPrompt);
            if (opening)
            {
                CaptureOpened?.Invoke(this, CartCaptureKind.Quantity);
            }
        }
        else
        {
            // With nothing pending, the quantity prompt is popped only when it is the top layer.
            // The return skips the add-count release on that path, so a pending add-count survives
            // a pass that closes the quantity prompt.
            if (layers.Top == SalesOverlayKind.QuantityPrompt)
            {
                QuantityPrompt = null;
                layers.Escape();
                return;
            }

            if (addingCount is not null)
            {
                ReleaseAddCount();
            }
        }
    }

    /// <summary>Closes the panels shown for the desk's counter prompts. A host whose entry controller's own
    /// pathway opens the prompts closes them through here too, so its focus ladder reads the same in both.</summary>
    private void CloseCounterPrompts()
    {
        // Layers are popped top-down, each only if it is the current top. A layer buried under
        // another is left for the teardown calls that follow it.
        if (layers.Top == SalesOverlayKind.VariantChoice)
        {
            layers.Escape();
        }

        ClearVariantChoices();
        PopBatchLayer();
        if (layers.Top == SalesOverlayKind.QuantityPrompt)
        {
            layers.Escape();
        }

        PopSerialLayer();
        CancelAddCount();
        ClearBatchChoices();
        // Backing fields are cleared without notifying, so callers render the result with their
        // own refresh.
        QuantityPrompt = null;
        quantityEntry = string.Empty;
        quantityAmountEntry = string.Empty;
        quantityRefusal = string.Empty;
        QuantityUnitPriceText = string.Empty;
        ClearSerialPrompt();
    }

    /// <summary>The shortcut guide above the cart and its overlays — Back backs it out.</summary>
    public ShortcutGuideViewModel Guide { get; }

    /// <summary>True while the shortcut guide stands above the cart (its overlays sit above it).</summary>
    public bool IsGuideOpen => layers.Top == SalesOverlayKind.ShortcutGuide;

    /// <summary>Raised when the surface's overlay stacking changes — a panel opens or closes. The host switches
    /// its Escape pathway on it and refreshes its visibility bindings: the panels below what stands above the
    /// barcode box are inert until it is closed.</summary>
    public event System.EventHandler? ApprovalSurfaceChanged;

    /// <summary>What Close Register should do, given the cart's lines and any in-progress capture — resume,
    /// discard, or close.</summary>
    public CloseWithCartAction CloseAction => SalesCloseGuard.Decide(cart);

    /// <summary>The depth the surface's overlays stand at — nothing, one panel, or several: below one supervisor
    /// pocket, and above two.</summary>
    public int OverlayDepth => layers.Depth;

    /// <summary>True while the drawer prompt is open.</summary>
    public bool IsDrawerPromptOpen => layers.Top == SalesOverlayKind.DrawerReason;

    /// <summary>The reason code the barber will be asked to give, shown beside the entry field.</summary>
    public string DrawerReason { get; set; } = string.Empty;

    /// <summary>The drawer prompt's heading — open or eject, localised.</summary>
    public string DrawerTitle { get; private set; }

    /// <summary>The drawer prompt's reason-code field label, localised.</summary>
    public string DrawerReasonLabel { get; private set; }

    /// <summary>The drawer prompt's Confirm button label, localised.</summary>
    public string DrawerConfirmLabel { get; private set; }

    /// <summary>The drawer prompt's Cancel button label, localised.</summary>
    public string DrawerCancelLabel { get; private set; }

    /// <summary>The drawer prompt's last outcome, worded for the toast — the open's reason code, or the room
    /// the cut happened in. Once its toast is up the drawer is off the
    /// cashier's screen; this is what settles the question. Empty when the open was confirmed at the
    /// printer — the printed cut is the record there, and the common case stays a single toast.</summary>
    public string ToastDrawerOutcome { get; private set; } = string.Empty;

    /// <summary>Whether a drawer outcome note stands to be shown.</summary>
    public bool HasToastDrawerOutcome => ToastDrawerOutcome.Length > 0;

    /// <summary>True while the per-line price prompt is open.</summary>
    public bool IsPricePromptOpen => layers.Top == SalesOverlayKind.LineEditor;

    /// <summary>What line the price override applies to.</summary>
    public string PriceTitle { get; private set; } = string.Empty;

    /// <summary>The prompt's captioned field label — "Unit price".</summary>
    public string PriceLabel { get; private set; } = string.Empty;

    /// <summary>The canonical money affix of the active currency — its prefix leads the entry, its suffix
    /// trails it.</summary>
    public MoneyAffix PriceMoneyMark => MoneyAffix.From(Formatter);

    /// <summary>The line's current unit price, shown so the barber knows what they are changing.</summary>
    public string PriceCurrentText { get; private set; } = string.Empty;

    /// <summary>Confirm button label — the flat qty × price = total wording.</summary>
    public string PriceSetUnitLabel { get; private set; } = string.Empty;

    /// <summary>Confirm-as-total button label — the flat qty × price = total wording.</summary>
    public string PriceSetTotalLabel { get; private set; } = string.Empty;

    /// <summary>The prompt's Cancel tile label.</summary>
    public string PriceCancelLabel { get; private set; } = string.Empty;

    /// <summary>The ↑/↓ hint beside the box.</summary>
    public string PriceArrowHint { get; private set; } = string.Empty;

    /// <summary>The discount prompt's ↑/↓ hint beside the box.</summary>
    public string DiscountArrowHint => PriceArrowHint;

    /// <summary>The override the cashier has typed.</summary>
    public string PriceText { get => PriceField.Text; set => PriceField.Text = value; }

    /// <summary>The touch-choice model: Return fires the highlighted button, ↑/↓ move
    /// between the three. Price mode has no Remove — 0 is Cancel.</summary>
    public InputField PriceField { get; }

    /// <summary>
    /// Touch-choice rows for the price prompt: 0 sets the unit price, 1 sets the total, 2 cancels.
    /// The index stays within 0–2 through the clamp in MovePriceSelection.
    /// </summary>
    public int PriceSelectedIndex { get; set; }

    public bool IsPriceCancelHighlighted => PriceSelectedIndex == 2;

    public bool IsPriceSetTotalHighlighted => PriceSelectedIndex == 1;

    public bool IsPriceSetUnitHighlighted => PriceSelectedIndex == 0;

    /// <summary>
    /// Clamped, not wrapped, so ↑ on the first row or ↓ on the last leaves the highlight where it
    /// is. All three highlight flags are announced, because the move changes which one is true.
    /// </summary>
    public void MovePriceSelection(int delta)
    {
        PriceSelectedIndex = Math.Clamp(PriceSelectedIndex + delta, 0, 2);
        Notify(nameof(PriceSelectedIndex));
        Notify(nameof(IsPriceCancelHighlighted));
        Notify(nameof(IsPriceSetTotalHighlighted));
        Notify(nameof(IsPriceSetUnitHighlighted));
    }

    /// <summary>Runs the highlighted touch-choice for a Return: Cancel closes, Set-total confirms as the
    /// frozen total, Set-unit confirms as the unit price.</summary>
    public Task PerformHighlightedPriceChoiceAsync()
        => PriceSelectedIndex switch
        {
            0 => ConfirmPriceAsync(),
            1 => ConfirmPriceAsTotalAsync(),
            _ => CancelPricePromptAsync(),
        };

    private Task CancelPricePromptAsync()
    {
        CancelPricePrompt();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The rows are reset so Return sets the unit price by default. A null line name or price is
    /// shown as empty text rather than thrown on. Only a null confirm callback throws.
    /// </summary>
    public void OpenPricePrompt(string lineName, string currentPrice, Func<string, bool, Task> confirm)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        PriceField.Clear();
        PriceSelectedIndex = 0;
        priceConfirm = confirm;
        PriceTitle = Localiser.Text(SalesEntryStringKeys.PriceTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = lineName ?? string.Empty });
        PriceCurrentText = Localiser.Text(SalesEntryStringKeys.PriceCurrent, new Dictionary<string, string>(StringComparer.Ordinal) { ["price"] = currentPrice ?? string.Empty });
        OpenOverlay(SalesOverlayKind.LineEditor);
        Refresh();
        CaptureOpened?.Invoke(this, CartCaptureKind.LinePrice);
    }

    /// <summary>Confirms the typed price as the line's unit price.</summary>
    public Task ConfirmPriceAsync()
        => ConfirmPriceAsync(isTotal: false);

    /// <summary>Confirms the typed figure as the line's new frozen TOTAL.</summary>
    public Task ConfirmPriceAsTotalAsync()
        => ConfirmPriceAsync(isTotal: true);

    /// <summary>
    /// With no callback, or a value the field refuses, nothing is confirmed. In the refusal case
    /// Submitted has already refreshed the panel to show it. Otherwise the callback receives the
    /// figure in invariant form and the total flag.
    /// </summary>
    private Task ConfirmPriceAsync(bool isTotal)
    {
        if (priceConfirm is null || Submitted(PriceField) is not { } raw)
        {
            return Task.CompletedTask;
        }

        return priceConfirm(raw, isTotal);
    }

    /// <summary>Shows that the prompt's entry was not a readable amount.</summary>
    public void ShowPriceRefusal()
    {
        PriceField.Refuse(Localiser.Text(SalesEntryStringKeys.PriceUnreadable));
        Refresh();
    }

    /// <summary>The refusal standing on the price field — its own message when an amount cannot be read,
    /// blank until refused.</summary>
    public string PriceRefusal => PriceField.Message ?? string.Empty;

    /// <summary>Whether the price field is refused.</summary>
    public bool HasPriceRefusal => PriceField.HasMessage;

    /// <summary>Cancels the price prompt.</summary>
    public void CancelPricePrompt()
    {
        // Escape runs only while this prompt is the top layer. A stale cancel after another
        // overlay has opened leaves that overlay alone.
        if (IsPricePromptOpen)
        {
            Escape();
        }
    }

    /// <summary>Closes the price prompt if it stands and refreshes the panel.</summary>
    public void ClosePricePrompt()
    {
        if (IsPricePromptOpen)
        {
            Escape();
        }

        Refresh();
    }

    /// <summary>True while the per-line qty prompt is open.</summary>
    public bool IsLineQuantityPromptOpen => layers.Top == SalesOverlayKind.LineQuantity;

    /// <summary>The prompt's own heading phrase.</summary>
    public string LineQuantityTitle { get; private set; } = string.Empty;

    /// <summary>The prompt's captioned field label — "Quantity".</summary>
    public string LineQuantityLabel { get; private set; } = string.Empty;

    /// <summary>The line's current quantity, shown so the barber knows what they are changing.</summary>
    public string LineQuantityCurrentText { get; private set; } = string.Empty;

    /// <summary>The confirm label — adding a count while one is pending, otherwise setting the line's quantity.</summary>
    public string LineQuantitySetLabel => Localiser.Text(addingCount is not null ? SalesEntryStringKeys.QuantityAdd : SalesEntryStringKeys.LineQuantitySet);

    /// <summary>The prompt's Cancel tile label.</summary>
    public string LineQuantityCancelLabel { get; private set; } = string.Empty;

    /// <summary>The replacement quantity the barber has typed.</summary>
    public string LineQuantityText { get => LineQuantityField.Text; set => LineQuantityField.Text = value; }

    /// <summary>The prompt's value — its rule set when the prompt opens, from the
    /// line's own unit.</summary>
    public InputField LineQuantityField { get; }

    /// <summary>Opens the prompt, seeded so only what the line's unit allows can be typed; without a unit
    /// the rule takes whole numbers only.</summary>
    public void OpenLineQuantityPrompt(string lineName, string currentQuantity, Func<string, Task> confirm)
        => OpenLineQuantityPrompt(lineName, currentQuantity, confirm, null);

    /// <summary>
    /// addingCount is cleared first, so confirming this prompt sets the line's quantity rather than
    /// adding a pending count. With no unit the field takes whole numbers only. With a unit, the
    /// unit's own quantity rule applies.
    /// </summary>
    public void OpenLineQuantityPrompt(string lineName, string currentQuantity, Func<string, Task> confirm, Unit? unit)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        addingCount = null;
        LineQuantityField.Clear();
        LineQuantityField.Rule = unit is null
            ? InputRules.WholeNumber(Formatter.Profile)
            : InputRules.Quantity(Formatter.Profile, unit);
        lineQuantityConfirm = confirm;
        LineQuantityTitle = Localiser.Text(SalesEntryStringKeys.LineQuantityTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = lineName ?? string.Empty });
        var pack = SelectedPack;
        // When a pack is selected, the label words the quantity in the pack's unit instead of the
        // plain quantity label.
        LineQuantityLabel = pack is not null ? PackWords.QuantityLabel(pack.UnitCode) : Localiser.Text(SalesEntryStringKeys.LineQuantityLabel);
        LineQuantityCurrentText = Localiser.Text(SalesEntryStringKeys.LineQuantityCurrent, new Dictionary<string, string>(StringComparer.Ordinal) { ["quantity"] = currentQuantity ?? string.Empty });
        OpenOverlay(SalesOverlayKind.LineQuantity);
        Refresh();
        CaptureOpened?.Invoke(this, CartCaptureKind.LineQuantity);
    }

    /// <summary>Confirms the typed quantity as the line's new quantity.</summary>
    public Task ConfirmLineQuantityAsync()
    {
        // While an add-count is pending, Return on this prompt adds the count and never calls the
        // line-quantity callback.
        if (addingCount is not null)
        {
            return ConfirmAddCount();
        }

        if (lineQuantityConfirm is null || Submitted(LineQuantityField) is not { } raw)
        {
            return Task.CompletedTask;
        }

        return lineQuantityConfirm(raw);
    }

    /// <summary>Shows that the prompt's entry was not a readable whole number.</summary>
    public void ShowLineQuantityRefusal()
    {
        LineQuantityField.Refuse(Localiser.Text(SalesEntryStringKeys.LineQuantityUnreadable));
        Refresh();
    }

    /// <summary>The refusal standing on the line-quantity field.</summary>
    public string LineQuantityRefusal => LineQuantityField.Message ?? string.Empty;

    /// <summary>Whether the line-quantity field is refused.</summary>
    public bool HasLineQuantityRefusal => LineQuantityField.HasMessage;

    /// <summary>Cancels the line quantity prompt.</summary>
    public void CancelLineQuantityPrompt()
    {
        if (IsLineQuantityPromptOpen)
        {
            Escape();
        }
    }

    /// <summary>Closes the line quantity prompt if it stands and refreshes the panel.</summary>
    public void CloseLineQuantityPrompt()
    {
        if (IsLineQuantityPromptOpen)
        {
            Escape();
        }

        Refresh();
    }

    /// <summary>
    /// Kept private. Hosts read the bill-discount case through TenderBillDiscountPromptOpen, which
    /// also checks the per-line flag.
    /// </summary>
    private bool IsDiscountPromptOpen => layers.Top == SalesOverlayKind.DiscountEditor;

    /// <summary>True while the prompt is the till-level bill discount rather than a per-line one.</summary>
    public bool TenderBillDiscountPromptOpen => IsDiscountPromptOpen && !discountIsPerLine;

    /// <summary>What the discount is being confirmed for, the line's name in view.</summary>
    public string DiscountTitle { get; private set; } = string.Empty;

    /// <summary>The entry's field label.</summary>
    public string DiscountLabel { get; private set; } = string.Empty;

    /// <summary>The line's extended total, so the barber knows what they are taking off.</summary>
    public string DiscountCurrentText { get; private set; } = string.Empty;

    /// <summary>The floor's headroom beside the prompt — empty when none was given.</summary>
    public string DiscountHeadroomText { get; private set; } = string.Empty;

    /// <summary>Whether a floor-headroom line stands on this prompt — the per-line discount prompts only.</summary>
    public bool HasDiscountHeadroom => DiscountHeadroomText.Length > 0;

    /// <summary>The amount the cashier has typed.</summary>
    public string DiscountText { get => DiscountField.Text; set => DiscountField.Text = value; }

    /// <summary>The prompt's value — its rule reseeded on every mode flip.</summary>
    public InputField DiscountField { get; }

    /// <summary>True for a percentage discount, false for a money amount — the same box, its unit switched
    /// on here.</summary>
    public bool IsDiscountPercentage
    {
        get => isDiscountPercentage;
        private set
        {
            // Returning early on an unchanged value keeps the field's rule from being reseeded. A
            // reseed with the same value could otherwise disturb a refusal already standing on the
            // field.
            if (isDiscountPercentage == value)
            {
                return;
            }

            isDiscountPercentage = value;
            // The rule is reseeded before the notices go out, so bindings that re-read on notice
            // find the rule for the new mode.
            SyncDiscountRule();
            Notify(nameof(IsDiscountPercentage));
            Notify(nameof(IsDiscountAmountHighlighted));
            Notify(nameof(IsDiscountPercentageHighlighted));
            Notify(nameof(DiscountFieldLabel));
            Notify(nameof(DiscountAffix));
        }
    }

    /// <summary>The entry's field label — money amount vs percent off.</summary>
    public string DiscountFieldLabel => Localiser.Text(
        IsDiscountPercentage
            ? SalesEntryStringKeys.DiscountFieldLabelPercentage
            : SalesEntryStringKeys.DiscountFieldLabelAmount);

    /// <summary>The entry's canonical money affix — the currency on a money amount, <c>%</c> on a percent —
    /// drawn by whichever side the prefix rules name.</summary>
    public MoneyAffix DiscountAffix => IsDiscountPercentage
        ? new MoneyAffix("%", Before: true)
        : MoneyAffix.From(Formatter);

    public string DiscountModeAmountLabel => Localiser.Text(SalesEntryStringKeys.DiscountModeAmount);

    public string DiscountModePercentageLabel => Localiser.Text(SalesEntryStringKeys.DiscountModePercentage);



    /// <summary>Picks the other discount mode's touch-choice.</summary>
    public void MoveDiscountModeSelection() => SelectDiscountRow(IsDiscountPercentage ? 0 : 1);

    /// <summary>True while the money-amount row is the touch-choice highlight.</summary>
    public bool IsDiscountAmountHighlighted => !discountCancelHighlighted && !IsDiscountPercentage;

    /// <summary>True while the percentage row is the touch-choice highlight.</summary>
    public bool IsDiscountPercentageHighlighted => !discountCancelHighlighted && IsDiscountPercentage;

    /// <summary>True while the Cancel row is the touch-choice highlight.</summary>
    public bool IsDiscountCancelHighlighted => discountCancelHighlighted;

    /// <summary>Moves the touch-choice highlight between money amount, percentage and cancel, clamped to the
    /// three rows.</summary>
    public void MoveDiscountSelection(int delta)
    {
        // Maps the current state to a row: Cancel is 2, percent 1, money 0. Cancel is checked
        // first because it highlights without changing the mode.
        int current = discountCancelHighlighted ? 2 : IsDiscountPercentage ? 1 : 0;
        SelectDiscountRow(Math.Clamp(current + delta, 0, 2));
    }

    /// <summary>Picks money amount / percentage / cancel by row — the click path for the touch-choice when a
    /// row is hit directly, and the same move Return runs achieves through the highlight.</summary>
    public void SelectDiscountRow(int row)
    {
        // Highlighting Cancel leaves the money/percent mode as it was. Stepping back up from
        // Cancel therefore returns to the mode that was active.
        discountCancelHighlighted = row == 2;
        if (!discountCancelHighlighted)
        {
            IsDiscountPercentage = row == 1;
        }

        Notify(nameof(IsDiscountAmountHighlighted));
        Notify(nameof(IsDiscountPercentageHighlighted));
        Notify(nameof(IsDiscountCancelHighlighted));
    }

    /// <summary>Runs the highlighted choice for a Return — money amount or percentage confirms via the
    /// normal confirm path; the Cancel row closes the prompt.</summary>
    public Task PerformHighlightedDiscountChoiceAsync()
    {
        if (discountCancelHighlighted)
        {
            CancelDiscountPrompt();
            return Task.CompletedTask;
        }

        return ConfirmDiscountAsync();
    }

    public void OpenDiscountPrompt(string lineName, string lineTotal, Func<string, Task> confirm)
        => OpenDiscountPrompt(lineName, lineTotal, confirm, string.Empty);

    /// <summary>
    /// The mode is set through the backing field, without notifying, and then the rule is synced by
    /// hand. Each opening starts in money mode with a rule that matches, even if the last prompt
    /// closed in percent. A blank headroom leaves no headroom line.
    /// </summary>
    public void OpenDiscountPrompt(string lineName, string lineTotal, Func<string, Task> confirm, string headroom)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        DiscountField.Clear();
        discountConfirm = confirm;
        discountIsPerLine = true;
        // Set directly rather than through the property. The property would return early when
        // already false and skip the rule sync that every opening needs.
        isDiscountPercentage = false;
        discountCancelHighlighted = false;
        SyncDiscountRule();
        DiscountTitle = Localiser.Text(SalesEntryStringKeys.DiscountTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = lineName ?? string.Empty });
        DiscountLabel = Localiser.Text(SalesEntryStringKeys.DiscountLabel);
        DiscountCurrentText = Localiser.Text(SalesEntryStringKeys.DiscountCurrent, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = lineTotal ?? string.Empty });
        DiscountHeadroomText = string.IsNullOrEmpty(headroom) ? string.Empty : Localiser.Text(SalesEntryStringKeys.DiscountFloorHeadroom, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = headroom });
        OpenOverlay(SalesOverlayKind.DiscountEditor);
        Refresh();
        CaptureOpened?.Invoke(this, CartCaptureKind.LineDiscount);
    }

    /// <summary>Shows that the prompt's entry was not a readable discount.</summary>
    public void ShowDiscountRefusal()
    {
        DiscountField.Refuse(Localiser.Text(SalesEntryStringKeys.DiscountUnreadable));
        Refresh();
    }

    /// <summary>Shows that the discount would take the line below zero.</summary>
    public void ShowDiscountTooLarge()
    {
        DiscountField.Refuse(Localiser.Text(SalesEntryStringKeys.DiscountTooLarge));
        Refresh();
    }

    /// <summary>The refusal standing on the discount entry — an unreadable discount or one a line cannot
    /// take, blank until refused.</summary>
    public string DiscountRefusal => DiscountField.Message ?? string.Empty;

    /// <summary>Whether the discount entry is refused.</summary>
    public bool HasDiscountRefusal => DiscountField.HasMessage;

    /// <summary>The entered value in the invariant form the controller takes, or <c>null</c> when the field
    /// refuses it.</summary>
    private string? Submitted(InputField field)
    {
        // A value is handed on only when the field's check does not block, its rule is numeric and
        // reads the trimmed text. Any other case refreshes, so a standing refusal is shown, and
        // returns null.
        var text = field.Text.Trim();
        // The discount entry's rule reads money or a percentage; a percentage is handed on with its sign.
        if (!field.Check().Blocks && field.Rule is DiscountInputRule discount
            && discount.TryRead(text, out var read, out var isPercentage))
        {
            return Invariant(read) + (isPercentage ? "%" : string.Empty);
        }

        if (field.Check().Blocks
            || field.Rule is not NumericRule rule
            || !rule.TryRead(text, out var figure))
        {
            Refresh();
            return null;
        }

        return Invariant(figure);
    }

    /// <summary>The figure in the invariant form the figure parsers take.</summary>
    private static string Invariant(decimal figure) => figure.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only a change to the field's Message is forwarded. The view then re-reads both the refusal
    /// text and its has-flag, while other field changes raise nothing here.
    /// </summary>
    private void AnnounceRefusal(PropertyChangedEventArgs e, string message, string hasMessage)
    {
        if (e.PropertyName == nameof(InputField.Message))
        {
            Notify(message);
            Notify(hasMessage);
        }
    }

    /// <summary>Opens the till-level discount prompt, its point taken in money or in percent. <paramref name="billTotal"/> is the bill in view, shown like the per-line prompt shows its line.</summary>
    public void OpenInvoiceDiscountPrompt(string billTotal, Func<string, Task> confirm)
    {
        // Unlike the per-line prompt, a null bill total throws instead of showing empty. This path
        // leaves the headroom text as it was and does not refresh or raise CaptureOpened.
        ArgumentNullException.ThrowIfNull(billTotal);
        ArgumentNullException.ThrowIfNull(confirm);
        DiscountField.Clear();
        discountConfirm = confirm;
        // Marking the prompt as not per-line is what makes TenderBillDiscountPromptOpen true while
        // it stands.
        discountIsPerLine = false;
        isDiscountPercentage = false;
        discountCancelHighlighted = false;
        SyncDiscountRule();
        DiscountTitle = Localiser.Text(SalesEntryStringKeys.InvoiceDiscountTitle);
        DiscountLabel = Localiser.Text(SalesEntryStringKeys.DiscountLabel);
        DiscountCurrentText = Localiser.Text(SalesEntryStringKeys.InvoiceDiscountCurrent, new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = billTotal });
        OpenOverlay(SalesOverlayKind.DiscountEditor);
    }

    /// <summary>Shows the invoice discount cannot reduce the bill below zero.</summary>
    public void ShowInvoiceDiscountTooLarge()
    {
        DiscountField.Refuse(Localiser.Text(SalesEntryStringKeys.InvoiceDiscountTooLarge));
        Refresh();
    }

    /// <summary>Shows the invoice has no discountable line left.</summary>
    public void ShowNothingToDiscount()
    {
        DiscountField.Refuse(Localiser.Text(SalesEntryStringKeys.InvoiceDiscountNothingToDiscount));
        Refresh();
    }

    /// <summary>Cancels the discount prompt.</summary>
    public void CancelDiscountPrompt()
    {
        if (IsDiscountPromptOpen)
        {
            Escape();
        }
    }

    /// <summary>Closes the discount prompt if it stands and refreshes the panel.</summary>
    public void CloseDiscountPrompt()
    {
        if (IsDiscountPromptOpen)
        {
            Escape();
        }

        Refresh();
        // A line discount given beside a promotion is asked about once the prompt is down.
        OfferDiscountChoice();
    }

    /// <summary>True while a scanned code with nothing to land against is on offer to become a product.</summary>
    public bool CanCreateProductForCode => counterCatalog is not null && entry.Unresolved is { MayCreateProduct: true };

    /// <summary>True while a scanned code with nothing to land against may instead be confirmed onto an existing product.</summary>
    public bool CanAttachCodeToProduct => counterCatalog is not null && entry.Unresolved is { MayAttachBarcode: true };

    /// <summary>The offer to act on the code in hand.</summary>
    public string CreateProductOffer { get; private set; } = string.Empty;

    /// <summary>The offer to attach the code in hand to an existing product.</summary>
    public string AttachCodeOffer { get; private set; } = string.Empty;

    /// <summary>The kept-but-missing note for the unresolved line — shown above the attach/create
    /// affordances. Empty when the desk didn't surface one.</summary>
    public string UnresolvedInternalNote { get; private set; } = string.Empty;

    /// <summary>Whether the unresolved line carries a kept-but-missing note for the saver.</summary>
    public bool HasUnresolvedInternalNote => UnresolvedInternalNote.Length > 0;

    /// <summary>The retained entry notice's action label — empty when the notice offers none.</summary>
    public string EntryNoticeActionLabel { get; private set; } = string.Empty;

    /// <summary>Whether the retained notice stands with an action a press should fire.</summary>
    public bool HasEntryNoticeAction => entryNoticeAction is not null && EntryNoticeActionLabel.Length > 0;

    /// <summary>Offers the host's action beside the retained entry notice — the desk suspended a mid-careful
    /// barcode field and the host holds the code to retype.</summary>
    public void OfferEntryNoticeAction(string label, Action action)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(action);
        EntryNoticeActionLabel = label;
        entryNoticeAction = action;
        Notify(nameof(EntryNoticeActionLabel));
        Notify(nameof(HasEntryNoticeAction));
    }

    /// <summary>Invokes the retained entry notice's action — the host's retype path for a suspended code.
    /// A stale press (the notice already left) is a no-op inside the host's action.</summary>
    public void RunEntryNoticeAction() => entryNoticeAction?.Invoke();

    /// <summary>Whether the in-panel new-product form is open.</summary>
    public bool IsCounterProductOpen => layers.Top == SalesOverlayKind.CounterProduct;

    /// <summary>True while the form is creating a product; false while attaching the scanned code to a
    /// chosen one.</summary>
    public bool IsCreatingCounterProduct { get; private set; }

    /// <summary>The form's own heading.</summary>
    public string CounterProductTitle { get; private set; } = string.Empty;

    /// <summary>The code being attached — its digits shown in line so the cashier sees what is typed
    /// is what will be recorded.</summary>
    public string CounterProductCodeLabel { get; private set; } = string.Empty;

    /// <summary>The scanned code the form acts on.</summary>
    public string CounterProductCode => counterCode;

    /// <summary>The field labels.</summary>
    public string CounterProductNameLabel { get; private set; } = string.Empty;

    public string CounterProductPriceLabel { get; private set; } = string.Empty;

    /// <summary>The canonical money affix of the active currency — its prefix leads the entry, its suffix
    /// trails it.</summary>
    public MoneyAffix CounterProductPriceMark => MoneyAffix.From(Formatter);

    /// <summary>The new product's selling unit label.</summary>
    public string CounterProductUnitLabel { get; private set; } = string.Empty;

    /// <summary>The form's labelled buttons.</summary>
    public string CounterProductConfirmLabel { get; private set; } = string.Empty;

    public string CounterProductCancelLabel { get; private set; } = string.Empty;

    /// <summary>The name the cashier has typed.</summary>
    public string CounterProductNameText { get; set; } = string.Empty;

    /// <summary>The price the cashier has typed.</summary>
    public string CounterProductPriceText { get => CounterProductPriceField.Text; set => CounterProductPriceField.Text = value; }

    /// <summary>The counter price's money entry as a field.</summary>
    public InputField CounterProductPriceField { get; }

    /// <summary>The choosable units, the catalogue's own requirement for the list.</summary>
    public IReadOnlyList<CounterUnitChoice> CounterUnits { get; private set; } = [];

    /// <summary>The selected unit — preselected to the first in the list and changeable.</summary>
    public int SelectedCounterUnitIndex { get; set; } = -1;

    /// <summary>The reason the form's entry was refused, blank otherwise.</summary>
    public string CounterProductRefusal => counterRefusal;

    /// <summary>True while the form carries a refusal.</summary>
    public bool HasCounterProductRefusal => counterRefusal.Length > 0;

    /// <summary>Opens the create form for the unresolved scan, its unit list ordered piece-first and the
    /// first unit preselected.</summary>
    public void OpenCounterProductCreate()
    {
        // Opens only when the desk allows creating from this code, the catalogue is there and the
        // add-product lock does not refuse. The lock check comes last, so it is consulted only
        // when the form could actually open.
        if (!CanCreateProductForCode || entry.Unresolved is not { } prompt || RefusedByLock(LockedAction.AddProduct))
        {
            return;
        }

        counterCode = prompt.Code;
        counterRefusal = string.Empty;
        CounterProductNameText = string.Empty;
        CounterProductPriceText = string.Empty;
        // Units are ordered piece-first. An empty list leaves the index at -1, and confirm then
        // passes an empty unit code.
        CounterUnits = TalroVia.Presentation.Catalog.UnitOrdering.PieceFirst(counterCatalog!.Units, unit => unit.Code);
        SelectedCounterUnitIndex = CounterUnits.Count > 0 ? 0 : -1;
        IsCreatingCounterProduct = true;
        OpenOverlay(SalesOverlayKind.CounterProduct);
        Refresh();
    }

    /// <summary>The create/attach form's confirm: attaches the code when attaching, otherwise creates the
    /// product once its price reads.</summary>
    public async Task ConfirmCounterProductAsync(CancellationToken cancellationToken = default)
    {
        // A confirm that arrives after the form has closed, such as a late press, does nothing.
        if (counterCatalog is null || !IsCounterProductOpen)
        {
            return;
        }

        if (!IsCreatingCounterProduct)
        {
            // ConfigureAwait(true) resumes on the calling context, so the view-model state touched
            // afterwards is changed on the UI thread.
            await AttachCounterCodeAsync(counterCatalog, cancellationToken).ConfigureAwait(true);
            return;
        }

        // A negative price is refused the same way as an unreadable one. Zero is accepted.
        if (!CounterProductPriceField.TryGetMoney(Formatter.Profile.Currency, out var price) || price.IsNegative)
        {
            counterRefusal = Localiser.Text(SalesEntryStringKeys.CounterProductPriceUnreadable);
            Refresh();
            return;
        }

        // The index is range-checked because it can be set freely from the view. An out-of-range
        // index sends an empty unit code instead of throwing.
        var unit = SelectedCounterUnitIndex >= 0 && SelectedCounterUnitIndex < CounterUnits.Count
            ? CounterUnits[SelectedCounterUnitIndex].Code
            : string.Empty;
        var outcome = await counterCatalog.CreateForCodeAsync(
            counterCode, CounterProductNameText.Trim(), price, unit, cancellationToken).ConfigureAwait(true);
        Settle(outcome);
    }

    /// <summary>Opens the form for attaching the unresolved scan to a product the cashier finds.</summary>
    public void OpenCounterProductAttach()
    {
        if (!CanAttachCodeToProduct || entry.Unresolved is not { } prompt)
        {
            return;
        }

        counterCode = prompt.Code;
        counterRefusal = string.Empty;
        CounterProductFindText = string.Empty;
        IsCreatingCounterProduct = false;
        OpenOverlay(SalesOverlayKind.CounterProduct);
        Refresh();
    }

    /// <summary>The attach form's find box label.</summary>
    public string CounterProductFindLabel { get; private set; } = string.Empty;

    /// <summary>The words typed to find the product to attach the code to; the attach list follows them.</summary>
    public string CounterProductFindText
    {
        get => field;
        set
        {
            field = value ?? string.Empty;
            if (counterCatalog is not null) AttachPicker.Show(counterCatalog.Find(field.Trim(), ProductPickerViewModel.MaxVisibleResults));
        }
    } = string.Empty;

    /// <summary>Closes the form without acting — the code is no nearer resolved, and the notice stays.</summary>
    public void CancelCounterProduct()
    {
        if (IsCounterProductOpen)
        {
            Escape();
        }

        // The refusal is cleared even when the form was not on top, so it does not reappear the
        // next time the form opens.
        counterRefusal = string.Empty;
        Refresh();
    }

}
