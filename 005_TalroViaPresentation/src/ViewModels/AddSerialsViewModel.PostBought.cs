/*
 * Turns the rows on the serial page into one purchase bill and posts it, and carries the reveal
 * details for a field the page wants to bring into view. PostBoughtAsync groups rows into bill
 * lines, totals them, and checks the bill and any payment confirmation. For a customer seller it
 * has the lines judged before it resolves the seller and sends the buy. If funds run short it asks
 * the operator and sends the buy again until it is applied or refused. Any refusal is left in the
 * refusal field and the method returns null, so callers read that field whenever the result is
 * null.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Reveal info for a parked field copy dropped when a same-type row lands.</summary>
[EditionFeature(Feature.Procurement)]
public sealed class DeviceSectionRevealedEventArgs : EventArgs
{
    /// <summary>Section the parking happened in.</summary>
    public DeviceProductSectionViewModel Section { get; }

    /// <summary>Exact serial group.</summary>
    public DeviceGroupViewModel Group { get; }

    /// <summary>Exact device row, or null for a collapsed group.</summary>
    public DeviceRowViewModel? Row { get; }

    /// <summary>Field family revealed for focus.</summary>
    public DeviceFocusBox Box { get; }

    /// <summary>Expanded control to focus after reveal, or null for the section heading.</summary>
    public InputField? Field { get; }

    /// <summary>Whether the view should center the revealed control in the page viewport.</summary>
    public bool BringIntoView { get; }

    /// <summary>Create reveal info for one parked field.</summary>
    public DeviceSectionRevealedEventArgs(
        DeviceProductSectionViewModel section,
        DeviceGroupViewModel group,
        DeviceRowViewModel? row = null,
        DeviceFocusBox box = DeviceFocusBox.Scan,
        InputField? field = null,
        bool bringIntoView = true)
    {
        // With only section and group given, the defaults point the reveal at the Scan box of a
        // collapsed group, put focus on the section heading and centre it in view.
        Section = section;
        Group = group;
        Row = row;
        Box = box;
        Field = field;
        BringIntoView = bringIntoView;
    }
}

public sealed partial class AddSerialsViewModel : LocalisedViewModel
{
    /// <summary>File the given rows as one purchase bill: one line per product and cost,
    /// the payment confirmed first when money changes hands, and a shortfall of funds
    /// put to the operator before the bill is refused.</summary>
    private async Task<SerialIntakeOutcome?> PostBoughtAsync(List<DeviceRowViewModel> rows, int document, CancellationToken cancellationToken)
    {
        // Both the bill and the buying seam must exist; without either, nothing is grouped or
        // sent.
        var bill = Buying;
        var seam = buying;
        if (bill == null || seam == null)
        {
            refusal = Localiser.Text(SerialPageStringKeys.RefusedReason);
            return null;
        }
        Currency currency = Formatter.Profile.Currency;
        var lines = new List<BoughtLine>();
        var lineIndex = new Dictionary<DeviceCostLines.Key, int>();
        var order = bill.ChosenOrder;
        var counted = new Dictionary<Guid, int>();
        // One counted map is passed on every call in this pass, so anything OrderLineFor records
        // in it carries over from row to row.
        Guid? orderLineFor(Guid product) => order is null ? null : OrderLineFor(order, product, counted);

        foreach (var row in rows)
        {
            var group = row.Group;
            Guid product = row.ProductOverride ?? group.ProductUid;
            // A single row without a cost in the page currency refuses the whole bill, so no
            // partial bill is ever filed.
            if (group.CostOf(row, currency) is not { } each)
            {
                refusal = Localiser.Text(SerialPageStringKeys.RefusedFixFields);
                return null;
            }
            Guid? orderLine = orderLineFor(product);
            // Rows with the same product, scaled unit cost and order line go into one line. For
            // example, three phones at 250.00 and one at 240.00 make two lines.
            int index = DeviceCostLines.IndexOf(lines, lineIndex, new DeviceCostLines.Key(product, each.ScaledUnits, orderLine),
                () => new BoughtLine(product, each, orderLine, new List<DeviceUnitEntry>(), new List<DeviceRowViewModel>()));
            var intake = ToIntakeRow(row, currency);
            lines[index].Devices.Add(new DeviceUnitEntry(intake.Codes, intake.Condition, intake.SellingPrice, intake.MinPrice, intake.BatteryHealthPercent, intake.BatteryCycleCount, intake.ConditionNote, intake.Facts, intake.ReadmitSerialUid));
            lines[index].Rows.Add(row);
        }

        // Each line adds its cost times its device count, rounded half-even. Three at 250.00 plus
        // one at 240.00 gives 990.00.
        Money total = Money.Zero(currency);
        foreach (var line in lines)
            total += line.Cost.Multiply(line.Devices.Count, RoundingMode.HalfEven);

        bill.SetTotal(total, rows.Count);
        if (!bill.Validate(out Money paid))
        {
            refusal = Localiser.Text(DeviceBuyingStringKeys.VFixBilling);
            return null;
        }
        // The payment option is kept only when money is actually paid, so a zero-paid bill carries
        // no account or method.
        DeviceBuyOption? payWith = paid.ScaledUnits > 0 ? bill.PayWith : null;
        if (gatePayment && paid.ScaledUnits > 0)
        {
            var confirmation = new DevicePaymentConfirmation(paid, total, bill.SellerName, payWith?.Name ?? string.Empty, payWith?.Account?.Uid, rows.Count,
                Sections.Count(section => section.DeviceCount > 0));
            // The bill is filed only when the confirmation built now equals the one last accepted.
            // Otherwise the pay dialog opens and this pass ends with null.
            if (confirmedPayment != confirmation)
            {
                OpenPay(confirmation);
                return null;
            }
        }

        var actor = actors.BeginActionAs();
        // ConfigureAwait(true) brings the later steps back to the page's context, because they
        // update page state.
        Guid location = selectedLocation?.Uid ?? await Task.Run(() => sources.DefaultLocation(), cancellationToken).ConfigureAwait(true);

        // When the seller is a customer, the lines are judged before the seller is resolved. A
        // refusal is reported line by line and nothing is posted.
        if (bill.IsCustomerSeller)
        {
            var judged = lines.Select(line => new DeviceBuyLine(line.Product, line.Cost, line.Devices, line.OrderLine)).ToArray();
            PurchaseOutcome? refused = await Task.Run(() => seam.JudgeDevicesAsync(judged, location, true, cancellationToken), cancellationToken).ConfigureAwait(true);
            if (refused is { } outcome)
            {
                SayBoughtRefusal(outcome, bill, lines);
                return null;
            }
        }

        if (await bill.ResolveSellerAsync(actor, cancellationToken).ConfigureAwait(true) is not { } seller)
        {
            refusal = Localiser.Text(DeviceBuyingStringKeys.VFixBilling);
            return null;
        }
        // Cash comes from the drawer when the method is cash and the account is either missing or
        // a cash account. A cash payment with no account counts as drawer; a cash payment from a
        // non-cash account does not.
        bool fromDrawer = payWith?.Method is { IsCash: true } && (payWith.Account?.IsCash ?? true);
        // The page note and the bill note are joined with a space, and empty parts are skipped.
        string note = string.Join(' ', new[] { NoteField.Text.Trim(), bill.NoteToSend }.Where(part => part.Length > 0));

        var buy = new DeviceBuy(clientKey, seller, location, bill.BillNumberToSend, note,
            [.. lines.Select(line => new DeviceBuyLine(line.Product, line.Cost, line.Devices, line.OrderLine))],
            paid, payWith?.Account?.Uid, payWith?.Method.Name ?? string.Empty, fromDrawer, order?.OrderUid, false);
        DeviceBuyResult result = await Task.Run(() => seam.BuyAsync(actor, buy, cancellationToken), cancellationToken).ConfigureAwait(true);

        // The shortfall prompt repeats only while the guard executed, the outcome is a funds
        // shortfall, guidance exists and an amount is still being paid. After PayLater the amount
        // is zero, so the loop stops after that retry. After PayAnyway, a second shortfall asks
        // again.
        while (result.Verdict == GuardVerdict.Executed
            && result.Outcome.Verdict is PurchaseVerdict.InsufficientFunds or PurchaseVerdict.ExceedsDrawer
            && fundsGuidance is { } guidance
            && buy.AmountPaid.ScaledUnits > 0)
        {
            // The available amount is shown only to users with finance-view permission. The
            // account figure is used before the drawer figure.
            Money? available = !permissions.Has(Permissions.FinanceView)
                ? null
                : result.Outcome.AvailableInAccount ?? result.Outcome.AvailableInDrawer;
            FundsAnswer answer = await guidance.AskAsync(new FundsShortfall(payWith?.Account?.Name ?? string.Empty, available, buy.AmountPaid, bill.SellerName, buy.AccountUid, buy.PaidFromCashDrawer,
                FundsOffer.OtherAccount | FundsOffer.PayLater | FundsOffer.PayAnyway, null), cancellationToken).ConfigureAwait(true);
            // Back leaves the loop with the last shortfall result, which the checks below then
            // handle.
            if (answer == FundsAnswer.Back) break;
            if (answer == FundsAnswer.OtherAccount)
            {
                bill.SayPaid(Localiser.Text(FundsGuidanceStringKeys.ChooseAnotherAccount));
                refusal = Localiser.Text(DeviceBuyingStringKeys.VFixBilling);
                return null;
            }
            if (answer == FundsAnswer.PayLater)
                buy = buy with { AmountPaid = Money.Zero(buy.AmountPaid.Currency), AccountUid = null, PaymentMethodName = string.Empty, PaidFromCashDrawer = false };
            else if (answer == FundsAnswer.PayAnyway)
                buy = buy with { AllowOverdraft = true };
            // The retry lambda captures this copy rather than the loop's buy variable.
            var again = buy;
            result = await Task.Run(() => seam.BuyAsync(actor, again, cancellationToken), cancellationToken).ConfigureAwait(true);
        }

        // A guard verdict other than Executed is turned into refusal text before the purchase
        // outcome is looked at.
        if (result.Verdict != GuardVerdict.Executed)
        {
            refusal = SerialRefusals.For(result.Verdict, Localiser, ownership);
            return null;
        }
        PurchaseOutcome bought = result.Outcome;
        if (!bought.Applied)
        {
            SayBoughtRefusal(bought, bill, lines);
            return null;
        }
        string notice = WithPastedNote(BoughtNotice(bought, rows.Count, bill));
        // When the purchase overdrew an account, the notice names the account, or the till if the
        // account has no name.
        if (bought.OverdrawnFrom.HasValue)
        {
            string account = payWith?.Account?.Name is { Length: > 0 } name ? name : Localiser.Text(FundsGuidanceStringKeys.TillName);
            notice = notice + " " + Localiser.Text(FundsGuidanceStringKeys.WentBelowZero,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["account"] = account });
        }
        List<Guid> added = (bought.Devices ?? Array.Empty<DeviceIntaked>()).Select(device => device.SerialUid).ToList();
        // Each added serial gets an Ok result, numbered by its place in the returned device list.
        SerialLineResult[] results = added
            .Select((unit, position) => new SerialLineResult(position, SerialLineVerdict.Ok, unit, "", default, default))
            .ToArray();
        // The document is finished before the page moves on. With a label printer hook and at
        // least one added device, the added-devices view opens; otherwise Completed fires with the
        // notice.
        FinishDocument(document);
        if (printAddedLabels != null && added.Count > 0) OpenAdded(notice, added);
        else Completed?.Invoke(this, notice);
        // The bill id, document number and replay flag from the purchase are passed back to the
        // caller.
        return new SerialIntakeOutcome(SerialIntakeVerdict.Registered, results, bought.BillUid, bought.DocumentNumber, bought.Replayed);
    }
}
