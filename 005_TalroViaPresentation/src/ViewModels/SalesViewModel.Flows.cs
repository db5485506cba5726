using System.Collections.ObjectModel;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sale screen's flows: submitting the entry line, the variant, batch and serial captures the
/// entry opens, refused rows, the held-basket list, payment and the labels <see cref="Resolve"/> fills.
/// </summary>
public sealed partial class SalesViewModel
{
    private int nextRefusedRowKey;
    private PendingSerialCapture? serialPrompt;

    /// <summary>Asked before a command runs: true when the licence has locked that action.</summary>
    public Func<LockedAction, bool>? LockedActionGuard { get; set; }

    /// <summary>The unpaid bill shown over the counter, if any.</summary>
    public UnpaidBillViewModel? UnpaidBill { get; private set; }

    /// <summary>Whether the payment screen stands over the counter.</summary>
    public bool IsPaymentOpen => Payment is not null && layers.Contains(SalesOverlayKind.Payment);

    /// <summary>Whether the completion surface stands over the counter.</summary>
    public bool IsCompletionOpen => Completion is not null && layers.Contains(SalesOverlayKind.Completion);

    // ---- Entry line ----

    /// <inheritdoc />
    /// <remarks>With the results showing for what is typed, Enter adds the highlighted result; on a family row an exact code adds its own product, as a scan does.</remarks>
    public ProductEntryOutcome Submit() =>
        HasSearchResults && previewedText == entryText && Picker.SelectedRowKey is { } picked
            && !(Picker.SelectedKind == SearchRowKind.Family && entry.IsExactCode(entryText)) ? Pick(picked) : SubmitCode(entryText);

    /// <summary>Submits <paramref name="code"/> through product entry, exactly as if it had been scanned.</summary>
    private ProductEntryOutcome SubmitCode(string code)
    {
        CancelPendingPreview();
        NoteActivity();
        var outcome = entry.Submit(code ?? string.Empty);
        lastEntryFeedback = entry.LastSubmission;
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayPackRefusal();

        // The code is gone on success and on a fresh refusal; anything else is left to correct.
        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;

        SyncSearchResults();
        SyncCounterPrompts();
        previewedText = entryText;
        ReportEntry(outcome);
        Refresh();
        RequestEntryFocus();
        BeginNegativeStockApprovalIfRefused();
        return outcome;
    }

    // ---- Refused rows ----

    /// <summary>
    /// Keeps a row for a product the cart refused for want of its own data (price, unit, tax
    /// group), so the cashier sees what to fix. True when the submission left such a row.
    /// </summary>
    private bool RecordRefusedRow(ProductEntryFeedback submitted)
    {
        RefusedReason? reason = submitted.PricingRefusal switch
        {
            LinePricingVerdict.NoPriceSet or LinePricingVerdict.PackNoPrice => RefusedReason.NoPrice,
            LinePricingVerdict.DeviceNotPriced => RefusedReason.DeviceNoPrice,
            LinePricingVerdict.UnitUnresolvable => RefusedReason.UnitMissing,
            LinePricingVerdict.TaxGroupUnresolvable => RefusedReason.TaxMissing,
            _ => submitted.CartRefusal == CartEntryVerdict.RefusedNoPrice ? RefusedReason.NoPrice : null,
        };
        if (reason is not { } why) return false;

        var code = submitted.DeviceRefusal is { Code.Length: > 0 } device
            ? device.Code
            : TalroVia.Application.Sales.EntryText.Parse(entryText).Code;
        var name = submitted.RefusedProductName.Length > 0
            ? submitted.RefusedProductName
            : submitted.DeviceRefusal?.ProductName ?? string.Empty;
        var productUid = submitted.RefusedProductUid;

        // One row per product and reason: a second scan of the same product points at its row.
        var existing = refusedRows.FindIndex(row =>
            row.Reason == why
            && row.ProductUid == productUid
            && string.Equals(row.Code, code, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
        {
            refusedRowToShow = existing;
            return true;
        }

        refusedRows.Add(new RefusedRow(++nextRefusedRowKey, why, name, code, productUid,
            submitted.DeviceRefusal?.SerialUid ?? Guid.Empty, submitted.RefusedIsDevice));
        refusedRowToShow = refusedRows.Count - 1;
        return true;
    }

    /// <summary>
    /// A product refused because selling it would take stock below zero asks an approver; when
    /// granted, the same product goes on the sale under the approver's name.
    /// </summary>
    private void BeginNegativeStockApprovalIfRefused()
    {
        if (approvals is null
            || lastEntryFeedback.CartRefusal is not (CartEntryVerdict.RefusedNeedsApproval or CartEntryVerdict.RefusedNegativeStock)
            || entry.PendingApproval is not { } pending)
        {
            return;
        }

        var actor = actors.BeginActionAs();
        var request = new ApprovalRequest(
            ApprovableOperation.NegativeStockSale,
            Permissions.SalesCreate,
            Permissions.ApproveStockAdjustment,
            RequestedScaledUnits: 0,
            OriginalAmount: null,
            ProposedAmount: null,
            SubjectDescription: pending.Description);
        _ = RequestNegativeStockApprovalAsync(actor, request);
    }

    private async Task RequestNegativeStockApprovalAsync(UserActor actor, ApprovalRequest request)
    {
        ApprovalOutcome outcome;
        try
        {
            outcome = await approvals!.RequestAsync(actor, request).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (disposed || !outcome.MayProceed) return;

        dispatch(() =>
        {
            var added = entry.AddWithApproval(outcome.ApproverUid ?? actor.UserUid);
            lastEntryFeedback = entry.LastSubmission;
            ClearRefusedRowsAnswered(added);
            if (added == ProductEntryOutcome.Added) entryText = string.Empty;
            ReportEntry(added);
            SyncCounterPrompts();
            Refresh();
            RequestEntryFocus();
        });
    }

    // ---- Licence lock ----

    /// <summary>The licence-locked action a command stands for, if any.</summary>
    private static LockedAction? LockedActionFor(SalesCommand command) => command switch
    {
        SalesCommand.StartReturn or SalesCommand.ReturnWithoutReceipt => LockedAction.Returns,
        SalesCommand.ReprintLastReceipt => LockedAction.Reprint,
        SalesCommand.OpenCashDrawer => LockedAction.OpenDrawer,
        SalesCommand.OpenDashboard or SalesCommand.OpenReports or SalesCommand.OpenInventory
            or SalesCommand.OpenCustomers or SalesCommand.OpenSuppliers or SalesCommand.OpenAccounting
            or SalesCommand.OpenSettings => LockedAction.BackOffice,
        _ => null,
    };

    /// <summary>True, with the reason said, when the licence has locked <paramref name="action"/>.</summary>
    private bool RefusedByLock(LockedAction action)
    {
        if (LockedActionGuard?.Invoke(action) != true) return false;

        RaiseToast(SalesToastKind.LockedAction, Localiser.Text(LockedActionText.KeyFor(action)), StatusAlertSeverity.Warning);
        return true;
    }

    // ---- Variant choice ----

    /// <summary>The variants the entry offers for the product just scanned.</summary>
    public ObservableCollection<VariantChoiceViewModel> VariantChoices => VariantList.Choices;

    /// <summary>The hint under the filter — it names the digit keys only while they work.</summary>
    public string VariantChoiceHint => Localiser.Text(VariantDigitsOn ? SalesEntryStringKeys.VariantHint : SalesEntryStringKeys.VariantHintMany);

    /// <summary>Mirrors product entry's pending variant choice into the list and its layer.</summary>
    private void SyncVariantChoices()
    {
        if (entry.PendingVariant is not { } pending || pending.Choices.Count == 0)
        {
            ClearVariantChoices();
            return;
        }

        var choices = pending.Choices;
        var same = VariantList.Choices.Count == choices.Count
            && VariantList.Choices.Select(choice => choice.Uid).SequenceEqual(choices.Select(choice => choice.ProductUid));
        if (!same)
        {
            VariantList.Clear();
            for (var index = 0; index < choices.Count; index++)
            {
                var choice = choices[index];
                VariantList.Choices.Add(new VariantChoiceViewModel(
                    Uid: choice.ProductUid,
                    PositionText: VariantChoiceList.PositionText(choices.Count, index + 1, Formatter),
                    Summary: string.Join(Localiser.Text(SalesEntryStringKeys.VariantSeparator), choice.ValueNames),
                    PriceText: choice.Price is { } price ? SalesText.Amount(Formatter, price) : string.Empty,
                    StockText: choice.Available is { } available ? SalesText.QuantityWithUnit(Formatter, available) : string.Empty,
                    ConditionLabel: choice.Condition switch
                    {
                        TalroVia.Domain.Inventory.StockCondition.OutOfStock => Localiser.Text(SalesEntryStringKeys.VariantOutOfStock),
                        TalroVia.Domain.Inventory.StockCondition.LowStock => Localiser.Text(SalesEntryStringKeys.VariantLowStock),
                        _ => string.Empty,
                    },
                    IsOutOfStock: choice.Condition == TalroVia.Domain.Inventory.StockCondition.OutOfStock,
                    IsLowStock: choice.Condition == TalroVia.Domain.Inventory.StockCondition.LowStock,
                    Tick: null));
            }

            VariantList.Apply();
        }

        variantChoiceProduct = pending.Description;
        if (!layers.Contains(SalesOverlayKind.VariantChoice))
        {
            layers.Open(SalesOverlayKind.VariantChoice);
            CaptureOpened?.Invoke(this, CartCaptureKind.Variant);
        }
    }

    /// <summary>Empties the variant list and takes its layer down.</summary>
    private void ClearVariantChoices()
    {
        variantChoiceProduct = string.Empty;
        if (VariantList.Choices.Count > 0) VariantList.Clear();
        layers.Close(SalesOverlayKind.VariantChoice);
    }

    /// <summary>Narrows the open variant list by the option words typed with the product name.</summary>
    private void NarrowVariantChoicesTo(string words)
    {
        if (VariantList.Choices.Count == 0) return;
        VariantList.Filter = words;
    }

    // ---- Batch choice ----

    /// <summary>The batches the cashier chooses between.</summary>
    public ObservableCollection<SalesBatchChoiceViewModel> BatchChoices { get; } = new();

    /// <summary>The highlighted batch.</summary>
    public int SelectedBatchIndex { get; set; }

    /// <summary>Whether the batch choice is open.</summary>
    public bool IsBatchChoiceOpen => layers.Contains(SalesOverlayKind.BatchChoice);

    public string BatchChoiceTitle => Localiser.Text(SalesEntryStringKeys.BatchTitle);
    public string BatchCancelText => Localiser.Text(SalesEntryStringKeys.BatchCancel);

    /// <summary>Why an expired batch is sold anyway; handed with the pick.</summary>
    public string BatchOverrideReason { get; set; } = string.Empty;

    /// <summary>The shop's override reasons, offered in the reason box.</summary>
    public IReadOnlyList<string> BatchOverrideReasonSuggestions => expiryReasons();

    /// <summary>Whether the expired-batch question stands over the batch choice: the pick waits on a reason.</summary>
    public bool IsExpiredBatchOpen => IsBatchChoiceOpen && lastEntryFeedback.PricingRefusal == LinePricingVerdict.OverrideReasonRequired;

    private SalesBatchChoiceViewModel? HighlightedBatch =>
        SelectedBatchIndex >= 0 && SelectedBatchIndex < BatchChoices.Count ? BatchChoices[SelectedBatchIndex] : null;

    public string ExpiredBatchProduct => batchChoiceProduct;
    public string ExpiryWarningGlyph => Localiser.Text(SalesEntryStringKeys.ExpiryWarningGlyph);
    public string ExpiryDescription => Localiser.Text(SalesEntryStringKeys.ExpiryReasonHint);
    public string BatchCaption => HighlightedBatch?.Label ?? string.Empty;
    public string BatchVerdict => HighlightedBatch?.DimensionLabel ?? string.Empty;
    public string BatchOverrideReasonLabel => Localiser.Text(SalesEntryStringKeys.ExpiryReasonFieldLabel);
    public string ExpiredRemoveLabel => Localiser.Text(SalesEntryStringKeys.ExpiryRemoveButton);
    public string ExpiredSellAnywayLabel => Localiser.Text(SalesEntryStringKeys.ExpirySellAnyway);

    /// <summary>Mirrors product entry's pending batch choice into the list and its layer.</summary>
    private void SyncBatchChoices()
    {
        if (entry.PendingBatch is not { } pending || pending.Choices.Count == 0)
        {
            ClearBatchChoices();
            PopBatchLayer();
            return;
        }

        BatchChoices.Clear();
        foreach (var choice in pending.Choices)
        {
            var batch = choice.Batch;
            // A batch past its date is marked as such, so it is not chosen as any other.
            var expiry = batch.ExpiresOn is { } expires
                ? choice.Status == TalroVia.Domain.Inventory.ExpiryStatus.Expired
                    ? $"{Localiser.Text(SalesEntryStringKeys.ExpiryWarningGlyph)} {Localiser.Text(SalesEntryStringKeys.ExpiredOn)} {Formatter.BusinessDate(expires)}"
                    : Localiser.Text(SalesEntryStringKeys.BatchExpires, new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(expires) })
                : Localiser.Text(SalesEntryStringKeys.BatchNoExpiry);
            BatchChoices.Add(new SalesBatchChoiceViewModel(
                batch.Uid,
                batch.BatchNo,
                SalesText.QuantityWithUnit(Formatter, choice.Available),
                expiry,
                choice.Status));
        }

        batchChoiceProduct = pending.Description;
        // The highlight stays on the batch whose pick waits on a reason; a new offer starts at the top.
        SelectedBatchIndex = Math.Clamp(SelectedBatchIndex, 0, BatchChoices.Count - 1);
        Notify(nameof(SelectedBatchIndex));
        if (!layers.Contains(SalesOverlayKind.BatchChoice))
        {
            layers.Open(SalesOverlayKind.BatchChoice);
            CaptureOpened?.Invoke(this, CartCaptureKind.Batch);
        }
    }

    private void ClearBatchChoices()
    {
        batchChoiceProduct = string.Empty;
        BatchChoices.Clear();
        SelectedBatchIndex = 0;
        BatchOverrideReason = string.Empty;
    }

    /// <summary>Takes the batch layer down when it is the top one.</summary>
    private void PopBatchLayer()
    {
        if (layers.Top == SalesOverlayKind.BatchChoice) layers.Escape();
    }

    /// <summary>Moves the batch highlight by <paramref name="delta"/>, clamped to the list.</summary>
    public void MoveBatchSelection(int delta)
    {
        if (BatchChoices.Count == 0) return;
        SelectedBatchIndex = Math.Clamp(SelectedBatchIndex + delta, 0, BatchChoices.Count - 1);
        Notify(nameof(SelectedBatchIndex));
    }

    /// <summary>Puts the highlighted batch on the sale.</summary>
    public bool TryChooseHighlightedBatch()
    {
        if (SelectedBatchIndex < 0 || SelectedBatchIndex >= BatchChoices.Count) return false;
        ChooseBatch(BatchChoices[SelectedBatchIndex].Uid);
        return true;
    }

    /// <summary>Puts the chosen batch on the sale.</summary>
    public ProductEntryOutcome ChooseBatch(Guid batchUid)
    {
        var batchNo = BatchChoices.FirstOrDefault(choice => choice.Uid == batchUid)?.Label;
        var outcome = entry.AddFromBatch(batchUid, BatchOverrideReason);
        lastEntryFeedback = entry.LastSubmission;
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayEntryRefusal(lastEntryFeedback);
        // A line past what its chosen batch holds is said with that batch's number.
        if (lastEntryFeedback.CartRefusal == CartEntryVerdict.RefusedNegativeStock)
            SayStockRefusal(lastEntryFeedback.RefusedProductName, lastEntryFeedback.AvailableQuantity, lastEntryFeedback.RequiredQuantity, batch: batchNo);
        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;
        SyncCounterPrompts();
        ReportEntry(outcome);
        Refresh();
        RequestEntryFocus();
        BeginNegativeStockApprovalIfRefused();
        return outcome;
    }

    // ---- Serial capture ----

    /// <summary>Mirrors product entry's pending serial capture.</summary>
    private void SyncSerialPrompt()
    {
        if (entry.PendingSerial is not { } pending)
        {
            ClearSerialPrompt();
            PopSerialLayer();
            return;
        }

        serialPrompt = pending;
        if (!layers.Contains(SalesOverlayKind.SerialCapture))
        {
            // Each prompt opens empty, whatever the last one was left holding.
            SerialDialogCode = SerialSecondImeiDraft = string.Empty;
            layers.Open(SalesOverlayKind.SerialCapture);
            CaptureOpened?.Invoke(this, CartCaptureKind.Serial);
        }
    }

    private void ClearSerialPrompt() => serialPrompt = null;

    /// <summary>Takes the serial layer down when it is the top one.</summary>
    private void PopSerialLayer()
    {
        if (layers.Top == SalesOverlayKind.SerialCapture) layers.Escape();
    }

    /// <summary>The units in stock the serial capture offers, less those already on a cart line.</summary>
    public IReadOnlyList<SerialOffer> SerialDialogItems =>
        [.. (serialPrompt?.InStock ?? []).Where(offer => !cart.Lines.Any(line => string.Equals(line.SerialNo, offer.SerialNo, StringComparison.Ordinal)))];

    /// <summary>Whether the serial capture offers units to pick from.</summary>
    public bool HasSerialDialogItems => SerialDialogItems.Count > 0;

    /// <summary>Whether the serial capture is open.</summary>
    public bool IsSerialDialogOpen => layers.Contains(SalesOverlayKind.SerialCapture);

    /// <summary>The highlighted unit.</summary>
    public int SelectedSerialDialogIndex { get; set; }

    /// <summary>The serial number typed or scanned into the capture.</summary>
    public string SerialDialogCode { get; set; } = string.Empty;

    /// <summary>The second IMEI of a dual-SIM model, handed with the serial.</summary>
    public string SerialSecondImeiDraft { get; set; } = string.Empty;

    public bool IsSecondImeiEntryVisible => serialPrompt is { OffersSecondImei: true };
    public string SerialDialogTitle => Localiser.Text(SalesEntryStringKeys.SerialTitle);
    public string SerialDialogProduct => SerialSubtitle();
    public string SerialCodeLabel => Localiser.Text(SalesEntryStringKeys.SerialLabel);
    public string SerialCodePlaceholder => Localiser.Text(SalesEntryStringKeys.SerialPlaceholder);
    public string SecondImeiLabel => Localiser.Text(SalesEntryStringKeys.SerialSecondImeiLabel);
    public string SerialListHeading => Localiser.Text(SalesEntryStringKeys.SerialListHeading);
    public string SerialListEmpty => Localiser.Text(SalesEntryStringKeys.SerialListEmpty);
    public string SerialAddLabel => Localiser.Text(SalesEntryStringKeys.SerialAdd);

    /// <summary>Moves the unit highlight by <paramref name="delta"/>, clamped to the list.</summary>
    public void MoveSerialSelection(int delta)
    {
        if (SerialDialogItems.Count == 0) return;
        SelectedSerialDialogIndex = Math.Clamp(SelectedSerialDialogIndex + delta, 0, SerialDialogItems.Count - 1);
        Notify(nameof(SelectedSerialDialogIndex));
    }

    /// <summary>Sells the typed serial number, or else the highlighted unit.</summary>
    public ProductEntryOutcome ChooseSerialFromDialog()
    {
        var code = SerialDialogCode.Trim();
        if (code.Length == 0 && SelectedSerialDialogIndex >= 0 && SelectedSerialDialogIndex < SerialDialogItems.Count)
            code = SerialDialogItems[SelectedSerialDialogIndex].SerialNo;
        if (code.Length == 0) return ProductEntryOutcome.Ignored;

        var outcome = entry.AddSerialCode(code, SerialSecondImeiDraft.Trim());
        lastEntryFeedback = entry.LastSubmission;
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayEntryRefusal(lastEntryFeedback);
        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;
        // An unknown code keeps the capture open with what was typed, so the cashier can correct it there.
        if (lastEntryFeedback.PricingRefusal != LinePricingVerdict.SerialNotRegistered)
        {
            SerialDialogCode = string.Empty;
            SerialSecondImeiDraft = string.Empty;
        }
        SelectedSerialDialogIndex = 0;
        SyncCounterPrompts();
        ReportEntry(outcome);
        Refresh();
        if (!IsSerialDialogOpen) RequestEntryFocus();
        return outcome;
    }

    /// <summary>The serial capture's subtitle: the product being captured.</summary>
    private void ReadSerialSubtitle(ref string subtitle)
    {
        if (serialPrompt is { } pending) subtitle = pending.Description;
    }

    // ---- Quantity and discount prompts ----

    /// <summary>
    /// Enter in the measured quantity prompt: hands the quantity typed (or worked out from the amount) to the
    /// pending entry, as the prompt's own confirm does. A quantity that does not read, or is not above zero, is
    /// refused on the prompt.
    /// </summary>
    public void SubmitQuantity()
    {
        if (QuantityPrompt is not { } prompt) return;
        if (!decimal.TryParse(quantityEntry.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var quantity))
        {
            SetQuantityRefusal(Localiser.Text(SalesEntryStringKeys.LineQuantityUnreadable));
            return;
        }
        if (quantity <= 0m)
        {
            SetQuantityRefusal(Localiser.Text(SalesEntryStringKeys.QuantityZero));
            return;
        }
        NoteActivity();
        var outcome = entry.AddWithQuantity(decimal.Round(quantity, prompt.Unit.DecimalPlaces, MidpointRounding.ToZero));
        lastEntryFeedback = entry.LastSubmission;
        var refused = RecordRefusedRow(lastEntryFeedback);
        ClearRefusedRowsAnswered(outcome);
        SayPackRefusal();
        if (outcome == ProductEntryOutcome.Added || refused) entryText = string.Empty;
        SyncCounterPrompts();
        previewedText = entryText;
        ReportEntry(outcome);
        Refresh();
        RequestEntryFocus();
        BeginNegativeStockApprovalIfRefused();
    }

    private void SetQuantityRefusal(string text)
    {
        quantityRefusal = text ?? string.Empty;
        Notify(nameof(QuantityRefusal));
        Notify(nameof(HasQuantityRefusal));
    }

    /// <summary>Why the typed quantity was refused; empty when it was not.</summary>
    public string QuantityRefusal => quantityRefusal;

    /// <summary>Whether a quantity refusal is shown.</summary>
    public bool HasQuantityRefusal => quantityRefusal.Length > 0;

    /// <summary>The quantity typed in the measured quantity prompt, in the product's unit; the amount follows it.</summary>
    public string QuantityEntry
    {
        get => quantityEntry;
        set
        {
            quantityEntry = value ?? string.Empty;
            if (QuantityPrompt is { } prompt)
            {
                quantityAmountEntry = decimal.TryParse(quantityEntry.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var quantity)
                    ? Formatter.Editable(MeasuredCapture.AmountFor(prompt.UnitPrice, quantity, cart.RoundingMode))
                    : string.Empty;
            }
            Notify(nameof(QuantityAmountEntry));
        }
    }

    /// <summary>The money amount typed in the measured quantity prompt; the quantity is worked out from it.</summary>
    public string QuantityAmountEntry
    {
        get => quantityAmountEntry;
        set
        {
            // The box groups an amount as it shows it ("1,050"); the amount is read without the grouping,
            // and the box echoing back the amount just written leaves the typed quantity as it stands.
            var text = (value ?? string.Empty).Replace(Formatter.Profile.GroupSeparator.ToString(), string.Empty, StringComparison.Ordinal);
            if (string.Equals(text, quantityAmountEntry, StringComparison.Ordinal)) return;
            quantityAmountEntry = text;
            RecomputeQuantityFromAmount();
            Notify(nameof(QuantityEntry));
        }
    }

    /// <summary>The measured quantity prompt's words.</summary>
    public string QuantityTitle => Localiser.Text(SalesEntryStringKeys.QuantityTitle);

    public string QuantityFieldLabel => Localiser.Text(SalesEntryStringKeys.QuantityField);

    public string QuantityAmountLabel => Localiser.Text(SalesEntryStringKeys.QuantityAmount);

    public string QuantityAddLabel => Localiser.Text(SalesEntryStringKeys.QuantityAdd);

    public string QuantityCancelLabel => Localiser.Text(SalesEntryStringKeys.QuantityCancelButton);

    /// <summary>The discount box reads amounts or percentages as the mode says.</summary>
    private void SyncDiscountRule()
    {
        if (DiscountField.Rule is DiscountInputRule rule)
        {
            DiscountField.Rule = rule.WithPercentage(isDiscountPercentage);
            return;
        }

        DiscountField.Rule = new DiscountInputRule(discountMoneyRule, discountPercentRule, isDiscountPercentage);
    }

    /// <summary>Hands the typed discount to the editor that opened the prompt.</summary>
    private async Task ConfirmDiscountAsync()
    {
        if (discountConfirm is not { } confirm) return;
        var text = Submitted(DiscountField);
        if (text is null)
        {
            if (!DiscountField.HasMessage) DiscountField.Refuse(Localiser.Text(SalesEntryStringKeys.DiscountUnreadable));
            return;
        }

        await confirm(text).ConfigureAwait(true);
    }

    /// <summary>A quantity as words, or empty when there is none.</summary>
    private string QuantityOrEmpty(Quantity? quantity) =>
        quantity is { } value ? SalesText.QuantityWithUnit(Formatter, value) : string.Empty;

    // ---- Held baskets ----

    /// <summary>Reads the held baskets again and redraws the list.</summary>
    private void RefreshHeldBaskets()
    {
        var held = heldList?.Invoke() ?? Array.Empty<HeldOrderSummary>();
        var claimed = Localiser.Text(SalesEntryStringKeys.HeldResumed);
        var discardOne = Localiser.Text(SalesEntryStringKeys.RecallDiscardOne);
        allHeldBaskets = held
            .Select(summary => new HeldBasketViewModel(
                summary.Uid,
                summary.Reference,
                summary.Name.Length > 0 ? summary.Name : summary.Reference,
                summary.CustomerName,
                Formatter.TimeOf(summary.HeldAtUtc),
                Localiser.Text(SalesEntryStringKeys.RecallItems, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = Formatter.Count(summary.LineCount),
                }),
                summary.ClaimedByUid is not null,
                claimed,
                discardOne))
            .ToList();
        heldCount = allHeldBaskets.Count;
        RefreshFilteredHeldBaskets();
    }

    // ---- Payment ----

    /// <summary>Puts the payment screen over the counter.</summary>
    public void OpenPayment(PaymentViewModel payment)
    {
        ArgumentNullException.ThrowIfNull(payment);
        if (Payment is { } previous && !ReferenceEquals(previous, payment)) ClosePayment(true);

        Payment = payment;
        payment.Settled += OnPaymentSettled;
        PaymentRefusal = string.Empty;
        if (!layers.Contains(SalesOverlayKind.Payment)) layers.Open(SalesOverlayKind.Payment);
        Notify(nameof(Payment));
        Notify(nameof(IsPaymentOpen));
        Notify(nameof(PaymentRefusal));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A settled payment takes the payment screen down and opens the Completion surface over the sale.</summary>
    private void OnPaymentSettled(object? sender, PaymentSettledEventArgs e)
    {
        if (!ReferenceEquals(sender, Payment) || e.Outcome.Completion is not { } completion) return;
        ClosePayment(false);
        // An exchange ends with the sale that settled it, so the next sale pays as an ordinary one.
        CloseReturnFlow(focusEntry: false);
        Completion = new CompletionViewModel(Localiser, Formatter, completion, e.ChangeDue, CompletionDocuments,
            mainKeystroke: SalesText.Chord(Localiser, ChordFor(SalesCommand.NewSale)));
        layers.Open(SalesOverlayKind.Completion);
        stepGate?.NoteTransition();
        Refresh();
        CompletionSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes the Completion surface down, so the counter is ready for the next sale.</summary>
    public void CloseCompletion()
    {
        if (Completion is null) return;
        layers.Close(SalesOverlayKind.Completion);
        Completion = null;
        Refresh();
        CompletionSurfaceChanged?.Invoke(this, EventArgs.Empty);
        RequestEntryFocus();
    }

    /// <summary>Takes the payment screen down; <paramref name="cancel"/> also cancels its open session.</summary>
    public void ClosePayment(bool cancel)
    {
        if (Payment is not { } payment) return;

        Payment = null;
        layers.Close(SalesOverlayKind.Payment);
        if (cancel) payment.Cancel();
        Notify(nameof(Payment));
        Notify(nameof(IsPaymentOpen));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
        if (!disposed)
        {
            Refresh();
            RequestEntryFocus();
        }
    }

    /// <summary>Says why payment could not open.</summary>
    public void ShowPaymentRefusal(TalroVia.Application.Payments.PaymentOpenResult refusal)
    {
        PaymentRefusal = Localiser.Text(PaymentStringKeys.Refusal(refusal.Outcome));
        Notify(nameof(PaymentRefusal));
    }

    // ---- Counter product ----

    /// <summary>Gives the unresolved code to the product picked in the attach list.</summary>
    private async Task AttachCounterCodeAsync(ICounterCatalogEntry catalog, CancellationToken cancellationToken)
    {
        if (AttachPicker.SelectedUid is not { } productUid)
        {
            counterRefusal = Localiser.Text(SerialPageStringKeys.RefusedProductRequired);
            Refresh();
            return;
        }

        var outcome = await catalog.AttachCodeAsync(counterCode, productUid, cancellationToken).ConfigureAwait(true);
        Settle(outcome);
    }

    /// <summary>
    /// Ends the create/attach form: on success the form closes and the code is entered again, so
    /// the product it now names goes on the sale; otherwise the form stays with the reason.
    /// </summary>
    private void Settle(CounterCatalogOutcome outcome)
    {
        if (outcome.Verdict is CounterCatalogVerdict.Created or CounterCatalogVerdict.Attached)
        {
            counterRefusal = string.Empty;
            var code = counterCode;
            if (IsCounterProductOpen) Escape();
            SubmitCode(code);
            return;
        }

        counterRefusal = outcome.Verdict switch
        {
            CounterCatalogVerdict.CodeTaken => Localiser.Text(SalesEntryStringKeys.CounterProductCodeTaken,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = outcome.ConflictingProductName }),
            CounterCatalogVerdict.PermissionRefused => Localiser.Text(SalesEntryStringKeys.CounterProductRefused),
            CounterCatalogVerdict.MandatoryFieldMissing or CounterCatalogVerdict.UnknownUnit
                => Localiser.Text(SalesEntryStringKeys.CounterProductIncomplete),
            CounterCatalogVerdict.ProductLimitReached => Localiser.Text(ProductsStringKeys.RefusedProductLimit),
            _ => Localiser.Text(SalesEntryStringKeys.CounterProductFailed),
        };
        Refresh();
    }

    /// <summary>
    /// More actions: the guide lists every command the cashier may run, those off the toolbar
    /// included, with the rights as of now.
    /// </summary>
    private void OpenMoreActions(UserActor acting)
    {
        Guide.RebuildFor(acting.Permissions);
        OpenOverlay(SalesOverlayKind.ShortcutGuide);
    }

    // ---- Labels ----

    /// <inheritdoc />
    protected override void Resolve()
    {
        EntryRegionLabel = Localiser.Text(StringKeys.SalesRegionEntry);
        BrowseRegionLabel = Localiser.Text(StringKeys.SalesRegionBrowse);
        ToolbarRegionLabel = Localiser.Text(StringKeys.SalesRegionToolbar);
        CartRegionLabel = Localiser.Text(StringKeys.SalesRegionCart);
        CustomerRegionLabel = Localiser.Text(StringKeys.SalesRegionCustomer);
        TotalsRegionLabel = Localiser.Text(StringKeys.SalesRegionTotals);
        EntryWatermark = Localiser.Text(StringKeys.SalesEntryWatermark);
        CartEmptyMessage = Localiser.Text(StringKeys.SalesCartEmpty);
        CartColumnProduct = Localiser.Text(StringKeys.SalesCartColumnProduct);
        CartColumnQuantity = Localiser.Text(StringKeys.SalesCartColumnQuantity);
        CartColumnPrice = Localiser.Text(StringKeys.SalesCartColumnPrice);
        CartColumnTotal = Localiser.Text(StringKeys.SalesCartColumnTotal);
        SearchResultsHeading = Localiser.Text(SalesEntryStringKeys.ResultsHeading);
        SearchResultsHint = Localiser.Text(SalesEntryStringKeys.ResultsHint);
        EscKeyLabel = Localiser.Text(StringKeys.SalesKeyEscape);
        ModalCloseLabel = EscKeyLabel;
        PriceSetUnitLabel = Localiser.Text(SalesEntryStringKeys.PriceSetUnit);
        PriceSetTotalLabel = Localiser.Text(SalesEntryStringKeys.PriceSetTotal);
        PriceCancelLabel = Localiser.Text(SalesEntryStringKeys.PriceCancel);
        LineQuantityCancelLabel = Localiser.Text(SalesEntryStringKeys.LineQuantityCancel);
        CustomerPickerHeading = Localiser.Text(CustomersStringKeys.CounterHeading);
        CustomerSearchLabel = Localiser.Text(CustomersStringKeys.CounterSearchLabel);
        CustomerRemoveLabel = Localiser.Text(CustomersStringKeys.CounterRemove);
        QuickAddCustomerLabel = Localiser.Text(CustomersStringKeys.CounterQuickAdd);
        CustomerQuickAddNameLabel = Localiser.Text(CustomersStringKeys.CounterName);
        CustomerQuickAddPhoneLabel = Localiser.Text(CustomersStringKeys.CounterPhone);
        CustomerQuickAddSaveLabel = Localiser.Text(CustomersStringKeys.CounterSave);
        CustomerQuickAddCancelLabel = Localiser.Text(CustomersStringKeys.CounterCancel);
        CustomerQuickAddPrompt = Localiser.Text(CustomersStringKeys.CounterEitherWillDo);
        CustomerPickerEmptyMessage = Localiser.Text(CustomersStringKeys.CounterNoMatches);
        EnterKeyLabel = Localiser.Text(StringKeys.SalesKeyEnter);
        DeleteKeyLabel = Localiser.Text(StringKeys.SalesKeyDelete);
        UpArrowLabel = Localiser.Text(StringKeys.SalesKeyUp);
        DownArrowLabel = Localiser.Text(StringKeys.SalesKeyDown);
        RecallClearAllKeystroke = DeleteKeyLabel;
        DrawerTitle = Localiser.Text(SalesEntryStringKeys.DrawerTitle);
        DrawerReasonLabel = Localiser.Text(SalesEntryStringKeys.DrawerReasonLabel);
        DrawerConfirmLabel = Localiser.Text(SalesEntryStringKeys.DrawerConfirm);
        DrawerCancelLabel = Localiser.Text(SalesEntryStringKeys.DrawerCancel);
        PriceLabel = Localiser.Text(SalesEntryStringKeys.PriceLabel);
        CreateProductOffer = Localiser.Text(SalesEntryStringKeys.UnresolvedCreate);
        AttachCodeOffer = Localiser.Text(SalesEntryStringKeys.UnresolvedAttach);
        CounterProductTitle = Localiser.Text(IsCreatingCounterProduct ? SalesEntryStringKeys.CounterProductCreateTitle : SalesEntryStringKeys.CounterProductAttachTitle);
        CounterProductCodeLabel = Localiser.Text(SalesEntryStringKeys.CounterProductCode);
        CounterProductNameLabel = Localiser.Text(SalesEntryStringKeys.CounterProductName);
        CounterProductPriceLabel = Localiser.Text(SalesEntryStringKeys.CounterProductPrice);
        CounterProductUnitLabel = Localiser.Text(SalesEntryStringKeys.CounterProductUnit);
        CounterProductFindLabel = Localiser.Text(SalesEntryStringKeys.CounterProductFind);
        CounterProductConfirmLabel = Localiser.Text(IsCreatingCounterProduct ? SalesEntryStringKeys.CounterProductCreateConfirm : SalesEntryStringKeys.CounterProductAttachConfirm);
        CounterProductCancelLabel = Localiser.Text(SalesEntryStringKeys.CounterProductCancel);
        SwitchModeKeystroke = SalesText.Chord(Localiser, ChordFor(SalesCommand.SwitchSearchMode));
        SwitchModeLabel = Localiser.Text(StringKeys.SalesCommandProductSearch);
        SearchModeName = Localiser.Text(IsModeBarcode ? ProductSearchStringKeys.ModeBarcode
            : IsModeTitle ? ProductSearchStringKeys.ModeTitle : ProductSearchStringKeys.ModeEverything);

        // A sale with no customer named (after a hold or a finished sale) is the walk-in's.
        CustomerName = cart.CustomerDisplayName.Length > 0 ? cart.CustomerDisplayName : Localiser.Text(StringKeys.SalesCustomerWalkin);
        ItemCountText = Localiser.Text(StringKeys.SalesCartItems, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(cart.Lines.Count),
        });
        TotalQuantityText = Localiser.Text(StringKeys.SalesCartQuantityTotal, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["quantity"] = FormatTotalQuantity(cart.TotalQuantityScaledUnits),
        });

        var totals = cart.Totals;
        var (itemDiscounts, invoiceDiscount) = cart.DiscountSplit();
        Totals = BuildLadder(Localiser, Formatter, totals, new TotalsLadderParts
        {
            ItemDiscounts = itemDiscounts,
            InvoiceDiscount = invoiceDiscount,
            GroupDiscount = cart.GroupDiscount,
            CustomerGroup = cart.CustomerGroup,
            Promotions = cart.PromotionDiscount,
            ServiceCharge = totals.Charges,
        });

        ReconcileToolbar();
        ReconcileLines();
        ResolveExchange();
        RefreshSalesperson();
        RenderBrowseNoMatchHint();
        RenderSearchRebuildNotice();
    }
}
