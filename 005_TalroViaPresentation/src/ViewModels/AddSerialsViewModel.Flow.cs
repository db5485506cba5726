using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The page's counts and words, the reason and seller rules, the payment and added prompts, and
/// how a listed line becomes a device the store takes in.
/// </summary>
public sealed partial class AddSerialsViewModel
{
    /// <summary>Counts the listed rows and those that keep the page from posting.</summary>
    private DeviceTally Tally()
    {
        var listed = 0;
        var blocking = 0;
        DeviceRowViewModel? first = null;
        foreach (var row in AllGroups.SelectMany(group => group.Rows).Where(row => row.IsListed))
        {
            listed++;
            if (row.State is DeviceRowState.Ready or DeviceRowState.ReceivedAgain)
            {
                continue;
            }

            blocking++;
            first ??= row;
        }

        return new DeviceTally(listed, blocking, first!);
    }

    /// <summary>The post button and the not-ready line, worded from the counts.</summary>
    private void ApplyCountTexts(DeviceTally tally)
    {
        var count = new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(tally.Listed) };
        PostLabel = tally.Listed == 0
            ? Localiser.Text(AddDevicesStringKeys.PostLabelNone)
            : Localiser.Plural(AddDevicesStringKeys.PostLabel, tally.Listed, count);
        NotReadyText = tally.Blocking == 0
            ? string.Empty
            : Localiser.Plural(AddDevicesStringKeys.NotReady, tally.Blocking,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(tally.Blocking) });
        Notify(nameof(PostLabel));
        Notify(nameof(NotReadyText));
        Notify(nameof(BarNote));
    }

    /// <summary>
    /// What the chosen reason asks of the groups: a bought batch needs a cost in every group,
    /// and one bought from a customer marks its groups as such.
    /// </summary>
    private void ApplySellerRules()
    {
        var fromCustomer = IsBought && Buying?.IsCustomerBought == true;
        foreach (var group in AllGroups)
        {
            group.SetCostRequired(IsBought);
            group.FromCustomer = fromCustomer;
        }

        if (Buying is not null)
        {
            Buying.IsActive = IsBought;
        }
    }

    /// <summary>Reads the chosen seller's open orders again; an answer for an older seller is dropped.</summary>
    private async Task ReloadOrdersAsync()
    {
        if (Buying is not { } bill || !IsBought)
        {
            return;
        }

        var mine = ++orderVersion;
        await bill.LoadOrdersAsync(actors.BeginActionAs()).ConfigureAwait(true);
        if (mine == orderVersion)
        {
            NotifyWork();
        }
    }

    /// <summary>A new reason re-applies the seller rules, and for a bought batch reads the seller's orders.</summary>
    private void OnReasonChanged()
    {
        ApplySellerRules();
        if (IsBought)
        {
            loading = ReloadOrdersAsync();
        }

        Notify(nameof(SelectedReason));
        Notify(nameof(IsBought));
        Notify(nameof(Explain));
        Retotal();
    }

    /// <summary>The leave question's discard: drops the draft; whoever asked then carries on.</summary>
    private void ConfirmDiscard() => Reset();

    /// <summary>Leaves the page, asking first when the draft holds work.</summary>
    public void RequestLeave()
    {
        if (HasWork)
        {
            LeaveQuestion.Ask(() => Left?.Invoke(this, EventArgs.Empty));
            return;
        }

        Left?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes whichever prompt is up over the page.</summary>
    public void DismissDialog()
    {
        if (IsPayOpen)
        {
            ClosePay();
            PaymentDeclined?.Invoke(this, EventArgs.Empty);
        }
        else if (IsSupplierOpen)
        {
            supplierPanel.Close();
        }
        else if (IsRemoveOpen)
        {
            CloseRemoving();
        }
        else if (IsAddedOpen)
        {
            CloseAdded();
        }
        // Closing the conflict card makes no choice: the row stays as typed, to be corrected.
        else if (IsConflictOpen)
        {
            conflict!.Release();
        }

        NotifyDialogs();
    }

    /// <summary>A typed edit on a refused row starts it over as listed, waiting for its check.</summary>
    private void ClearRefusal(DeviceRowViewModel row)
    {
        row.SetResult(string.Empty);
        row.SetState(IsComplete(row) ? DeviceRowState.Unchecked : DeviceRowState.Incomplete,
            IsComplete(row) ? string.Empty : IncompleteText(row), StatusTone.Neutral, null);
        // A complete line is checked again at once, so it can be ready without its serial retyped.
        if (row.State == DeviceRowState.Unchecked) _ = JudgeAsync();
    }

    /// <summary>One listed row as the device the store takes in.</summary>
    private static DeviceIntakeRow ToIntakeRow(DeviceRowViewModel row, Currency currency)
    {
        var group = row.Group;
        var facts = new DeviceFacts
        {
            PtaApproved = group.ShowsPta ? row.Pta : null,
            CarrierLocked = group.ShowsCarrier ? row.Carrier : null,
            LocksCleared = group.ShowsLocks ? row.LocksCleared : null,
            CoverEnds = DatesOf(row.CoverEnds),
            CoverStarts = DatesOf(row.CoverStarts),
        };
        return new DeviceIntakeRow(
            row.ProductOverride ?? group.ProductUid,
            row.CodesToSend(),
            group.SelectedCondition.Value,
            Price(row.PriceField, currency) ?? Price(group.PriceField, currency),
            group.MinPriceOf(row, currency),
            group.CostOf(row, currency),
            Count(row.BatteryField),
            Count(row.CyclesField),
            row.NoteField.Text.Trim(),
            facts.IsEmpty ? null : facts,
            row.ReadmitUid);
    }

    private static IReadOnlyDictionary<string, DateOnly> DatesOf(IEnumerable<CoverEndBox> boxes)
    {
        var dates = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
        foreach (var box in boxes)
        {
            if (box.TryRead(out var day) && day is { } read)
            {
                dates[box.CoverName] = read;
            }
        }

        return dates;
    }

    /// <summary>The order line a device of this product fills next: the first with room left.</summary>
    private static Guid? OrderLineFor(DeviceOrderChoice order, Guid product, Dictionary<Guid, int> counted)
    {
        foreach (var line in order.Lines.Where(line => line.ProductUid == product))
        {
            counted.TryGetValue(line.LineUid, out var taken);
            if (taken < line.StillToCome)
            {
                counted[line.LineUid] = taken + 1;
                return line.LineUid;
            }
        }

        return null;
    }

    /// <summary>Asks the operator to confirm the money about to change hands before the bill is filed.</summary>
    private void OpenPay(DevicePaymentConfirmation confirmation)
    {
        payFor = confirmation;
        PayAmount = Formatter.Amount(confirmation.Paid);
        PaySeller = confirmation.Seller;
        PayMethod = confirmation.Method;
        PaySummary = Localiser.Text(AddDevicesStringKeys.PayNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["devices"] = Formatter.Count(confirmation.Devices),
            ["products"] = Formatter.Count(confirmation.Products),
            ["total"] = Formatter.Amount(confirmation.Total),
        });
        PayOwed = confirmation.Total.ScaledUnits > confirmation.Paid.ScaledUnits
            ? Formatter.Amount(confirmation.Total - confirmation.Paid)
            : string.Empty;
        payDialog = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(AddDevicesStringKeys.PayTitle),
                PaySummary,
                Localiser.Text(AddDevicesStringKeys.PayConfirm),
                Localiser.Text(AddDevicesStringKeys.PayBack)),
            ConfirmPayAsync,
            () =>
            {
                ClosePay();
                PaymentDeclined?.Invoke(this, EventArgs.Empty);
            });
        NotifyPay();
    }

    private async Task ConfirmPayAsync()
    {
        confirmedPayment = payFor;
        ClosePay();
        await PostAsync().ConfigureAwait(true);
    }

    private void ClosePay()
    {
        payDialog = null;
        payFor = null;
        NotifyPay();
    }

    private void NotifyPay()
    {
        Notify(nameof(PayDialog));
        Notify(nameof(IsPayOpen));
        Notify(nameof(PayAmount));
        Notify(nameof(PaySeller));
        Notify(nameof(PayMethod));
        Notify(nameof(PaySummary));
        Notify(nameof(PayOwed));
        Notify(nameof(HasPayOwed));
        NotifyDialogs();
    }

    /// <summary>Says what was added and offers to print the new devices' labels.</summary>
    private void OpenAdded(string notice, IReadOnlyList<Guid> units)
    {
        addedNotice = notice;
        addedUnits = units;
        added = new ConsequenceDialogViewModel(
            Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(AddDevicesStringKeys.AddedTitle),
                notice,
                Localiser.Text(AddDevicesStringKeys.AddedPrintLabels),
                Localiser.Text(AddDevicesStringKeys.AddedOk)),
            () =>
            {
                printAddedLabels?.Invoke(addedUnits);
                CloseAdded();
                return Task.CompletedTask;
            },
            CloseAdded);
        Notify(nameof(Added));
        Notify(nameof(IsAddedOpen));
        NotifyDialogs();
    }

    private void CloseAdded()
    {
        var notice = addedNotice;
        added = null;
        addedUnits = Array.Empty<Guid>();
        addedNotice = string.Empty;
        Notify(nameof(Added));
        Notify(nameof(IsAddedOpen));
        NotifyDialogs();
        if (notice.Length > 0)
        {
            Completed?.Invoke(this, notice);
        }
    }

    /// <summary>Words a refused purchase on the page, and on the seller or paid box it is about.</summary>
    private void SayBoughtRefusal(PurchaseOutcome outcome, DeviceBuyingViewModel bill, List<BoughtLine> lines)
    {
        var key = outcome.Verdict switch
        {
            PurchaseVerdict.SupplierRequired => DeviceBuyingStringKeys.VSellerRequired,
            PurchaseVerdict.UnknownSupplier => DeviceBuyingStringKeys.VUnknownSupplier,
            PurchaseVerdict.NoLines => DeviceBuyingStringKeys.VNoLines,
            PurchaseVerdict.UnknownProduct => DeviceBuyingStringKeys.VUnknownProduct,
            PurchaseVerdict.LineIsNotStocked => DeviceBuyingStringKeys.VNotStocked,
            PurchaseVerdict.NoNumberingSeries or PurchaseVerdict.NoReceiptSeries or PurchaseVerdict.NoPaymentSeries => DeviceBuyingStringKeys.VNoSeries,
            PurchaseVerdict.PaidExceedsTotal => DeviceBuyingStringKeys.VPaidExceeds,
            PurchaseVerdict.ExceedsDrawer => DeviceBuyingStringKeys.VExceedsDrawer,
            PurchaseVerdict.DrawerNotPermitted => QuickPurchaseStringKeys.VDrawer,
            PurchaseVerdict.InsufficientFunds => DeviceBuyingStringKeys.VInsufficient,
            PurchaseVerdict.DevicesRefused or PurchaseVerdict.DeviceCountDiffers => DeviceBuyingStringKeys.VDevices,
            PurchaseVerdict.DevicesNotPermitted or PurchaseVerdict.OrderNotPermitted => DeviceBuyingStringKeys.VPermission,
            PurchaseVerdict.DevicesNotAvailable => DeviceBuyingStringKeys.VUnavailable,
            PurchaseVerdict.UnknownOrder => DeviceBuyingStringKeys.VUnknownOrder,
            PurchaseVerdict.OrderSupplierMismatch => DeviceBuyingStringKeys.VOrderSupplier,
            PurchaseVerdict.OrderNotOpen => DeviceBuyingStringKeys.VOrderClosed,
            PurchaseVerdict.UnknownOrderLine => DeviceBuyingStringKeys.VOrderLine,
            PurchaseVerdict.OverReceiptBeyondTolerance => DeviceBuyingStringKeys.VBeyond,
            _ => DeviceBuyingStringKeys.VOther,
        };
        var text = Localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["seller"] = bill.SellerName,
            ["count"] = Formatter.Count(lines.Sum(line => line.Devices.Count)),
        });
        switch (outcome.Verdict)
        {
            case PurchaseVerdict.SupplierRequired or PurchaseVerdict.UnknownSupplier or PurchaseVerdict.OrderSupplierMismatch:
                bill.SaySeller(text);
                break;
            case PurchaseVerdict.PaidExceedsTotal or PurchaseVerdict.ExceedsDrawer or PurchaseVerdict.DrawerNotPermitted or PurchaseVerdict.InsufficientFunds:
                bill.SayPaid(text);
                break;
        }

        // Rows whose devices the store refused are marked with their own finding, so the operator sees which ones and why.
        if (outcome.Verdict == PurchaseVerdict.DevicesRefused)
        {
            foreach (var finding in outcome.DeviceFindings ?? [])
            {
                var row = lines[finding.Line].Rows[finding.Device];
                row.SetResult(Localiser.Text(SerialRefusals.LineKey((SerialLineVerdict)finding.Verdict)));
                row.SetState(DeviceRowState.Refused, string.Empty, StatusTone.Danger, row.Verdict);
            }
        }

        refusal = text;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>What a filed purchase says: the bill, and what is still owed on it.</summary>
    private string BoughtNotice(PurchaseOutcome bought, int devices, DeviceBuyingViewModel bill)
    {
        var args = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(devices),
            ["document"] = DocumentNumberText.Isolate(bought.DocumentNumber),
            ["seller"] = bill.SellerName,
            ["owed"] = Formatter.Amount(bought.Outstanding),
            ["duplicate"] = bought.DuplicateOfDocumentNumber,
        };
        var key = bought.Replayed ? DeviceBuyingStringKeys.BoughtReplayed
            : bought.DuplicateOfDocumentNumber.Length > 0 ? DeviceBuyingStringKeys.BoughtDuplicate
            : bought.Outstanding.ScaledUnits > 0 ? DeviceBuyingStringKeys.BoughtOwed
            : DeviceBuyingStringKeys.Bought;
        return Localiser.Text(key, args);
    }

    /// <summary>The page's words in the current language.</summary>
    protected override void Resolve()
    {
        resolving = true;
        try
        {
            Title = Localiser.Text(SerialPageStringKeys.AddUnits);
            BackText = Localiser.Text(SerialPageStringKeys.Back);
            DocumentHeading = Localiser.Text(SerialPageStringKeys.AddDocument);
            DevicesHeading = Localiser.Text(AddDevicesStringKeys.HeadingDevices);
            ProductPlaceholder = Localiser.Text(AddDevicesStringKeys.ProductPlaceholder);
            ProductBoxName = Localiser.Text(AddDevicesStringKeys.ProductBoxName);
            ProductHint = Localiser.Text(AddDevicesStringKeys.ProductHint);
            ProductClear = Localiser.Text(SerialPageStringKeys.ProductClear);
            FootHint = Localiser.Text(AddDevicesStringKeys.FootHint);
            LocationLabel = Localiser.Text(SerialPageStringKeys.FieldLocation);
            ReasonLabel = Localiser.Text(SerialPageStringKeys.FieldReason);
            NoteLabel = Localiser.Text(SerialPageStringKeys.FieldDocumentNote);
            NotePlaceholder = Localiser.Text(AddDevicesStringKeys.DocumentNotePlaceholder);
            ModeName = Localiser.Text(AddDevicesStringKeys.ModeName);
            NotReadyGo = Localiser.Text(AddDevicesStringKeys.NotReadyGo);
            CancelLabel = Localiser.Text(SerialPageStringKeys.Cancel);
            EscapeKey = Localiser.Text(SerialPageStringKeys.KeyEscape);

            // The modes and reasons are rebuilt in the new language; the choice stays by what it stands for.
            var paste = selectedMode?.IsPaste ?? false;
            Modes = [new DeviceEntryMode(false, Localiser.Text(AddDevicesStringKeys.ModeScan)), new DeviceEntryMode(true, Localiser.Text(AddDevicesStringKeys.ModePaste))];
            selectedMode = Modes[paste ? 1 : 0];

            var reason = selectedReason?.Reason;
            Reasons.Clear();
            if (Buying is not null && CanBuy)
            {
                Reasons.Add(new SerialReasonChoice(MovementReason.PurchaseReceipt, Localiser.Text(StringKeys.InventoryReasonPurchaseReceipt), IsBought: true));
            }

            Reasons.Add(new SerialReasonChoice(MovementReason.OpeningStock, Localiser.Text(StringKeys.InventoryReasonOpeningStock)));
            Reasons.Add(new SerialReasonChoice(MovementReason.Found, Localiser.Text(StringKeys.InventoryReasonFound)));
            selectedReason = Reasons.FirstOrDefault(choice => choice.Reason == reason) ?? Reasons[0];
        }
        finally
        {
            resolving = false;
        }

        foreach (var group in AllGroups)
        {
            group.Resolve();
        }

        ApplyCountTexts(Tally());
        RefreshFoot();
    }
}
