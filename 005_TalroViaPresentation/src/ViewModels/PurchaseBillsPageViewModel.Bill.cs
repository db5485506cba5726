/*
 * Holds the one open bill in a single field. OpenBillAsync fills that field and then rebuilds the
 * line, receipt and payment collections before raising change notices for the values derived from
 * the bill. The Pay, Return, Supplier, Receipt and Payment actions each hand a PurchasesIntent to
 * route, and most of them first check a Can flag. Voiding runs in two steps: BeginVoid opens the
 * question, then VoidAsync acts only while that question is open. CancelVoid closes the question,
 * and a successful void closes it and reads the bill again.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

// The posted bill: its facts, receipts, payments and lines, and what can be done with it (pay, return,
// void, edit in bulk, open the supplier, a receipt or a payment).
public sealed partial class PurchaseBillsPageViewModel
{
    /// <summary>
    /// This is null when no bill is open, when the read was refused, or when the bill was not
    /// found. Every display property below then shows an empty string.
    /// </summary>
    private PurchaseBillDetail? bill;
    /// <summary>
    /// BeginVoid sets this flag. CancelVoid clears it, and so does a void that is applied.
    /// VoidAsync refuses to act while it is false.
    /// </summary>
    private bool voidAsked;
    /// <summary>
    /// BeginVoid clears this text, so a new question never shows the refusal from an earlier
    /// attempt.
    /// </summary>
    private string voidRefusal = string.Empty;

    /// <summary>
    /// PaintBill empties these three collections and refills them on every open. They stay empty
    /// when no bill is loaded.
    /// </summary>
    public ObservableCollection<BillDocumentLineViewModel> BillLines { get; } = [];
    public ObservableCollection<BillReceiptLinkViewModel> BillReceipts { get; } = [];
    public ObservableCollection<BillPaymentRowViewModel> BillPayments { get; } = [];

    /// <summary>The open bill's own number.</summary>
    public string BillTitle => bill?.Row.DocumentNumber ?? string.Empty;
    public string BillSupplier => bill?.Row.SupplierName ?? string.Empty;
    public string BillStatusText => bill is null ? string.Empty : PurchaseBillWords.Status(bill.Row.Status, services.Localiser).Text;
    public string DocTotal => bill is null ? string.Empty : services.Formatter.Amount(bill.Row.Total);
    public string DocPaid => bill is null ? string.Empty : services.Formatter.Amount(bill.Row.Paid);
    /// <summary>
    /// The property pattern unwraps the value, so this is blank whenever bill?.Row.Returned gives
    /// null.
    /// </summary>
    public string DocReturned => bill?.Row.Returned is { } returned ? services.Formatter.Amount(returned) : string.Empty;
    public string DocOwed => bill is null ? string.Empty : services.Formatter.Amount(bill.Row.Outstanding);

    /// <summary>
    /// Any status other than Voided counts as live. A null bill is never live.
    /// </summary>
    private bool BillIsLive => bill is { Row.Status: not BillStatus.Voided };

    /// <summary>Pay shows while the open bill still owes something and the actor may pay.</summary>
    public bool CanPay => IsBill && bill is { Row: { Status: not (BillStatus.Voided or BillStatus.Paid), Outstanding.ScaledUnits: > 0 } }
        && services.Permissions.Has(Permissions.PurchasePay);

    /// <summary>
    /// Unlike CanPay, this allows a Paid bill; only a Voided bill blocks a return.
    /// </summary>
    public bool CanReturn => IsBill && BillIsLive && services.Permissions.Has(Permissions.PurchaseReturnGoods);

    /// <summary>
    /// This only decides whether Void is offered. The service may still refuse the void, as
    /// VoidAsync maps below.
    /// </summary>
    public bool CanVoid => IsBill && BillIsLive && services.Permissions.Has(Permissions.PurchaseBillVoid);

    /// <summary>The void question is open.</summary>
    public bool IsVoidAsked => voidAsked;

    /// <summary>The reasons the void question offers, in the operator's language.</summary>
    public IReadOnlyList<string> VoidReasons =>
    [
        services.Localiser.Text(PurchaseBillsStringKeys.VoidReasonSupplier),
        services.Localiser.Text(PurchaseBillsStringKeys.VoidReasonPrices),
        services.Localiser.Text(PurchaseBillsStringKeys.VoidReasonMistake),
    ];

    /// <summary>Why the last void was refused.</summary>
    public string VoidRefusal => voidRefusal;

    /// <summary>Reads one bill and shows it.</summary>
    public async Task OpenBillAsync(Guid billUid)
    {
        // Switches to the bill surface before the await, so the page changes even when the read
        // then fails.
        Show(PurchaseBillsSurface.Bill);
        var outcome = await services.Billing.Bill.InvokeAsync(services.Actors.BeginActionAs(),
            new PurchaseBillReference(billUid, services.Now())).ConfigureAwait(true);
        // A guard verdict other than Executed means the read was refused. Executed with a null
        // result means the bill no longer exists.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            bill = null;
            SetRefusal(services.Localiser.Text(PurchaseBillsStringKeys.Refused));
        }
        else if (outcome.Result is null)
        {
            bill = null;
            SetRefusal(services.Localiser.Text(PurchaseBillsStringKeys.BillGone));
        }
        else
        {
            bill = outcome.Result;
            SetRefusal(string.Empty);
        }
        // Painting comes before the notices, so the collections are already filled when the
        // derived properties announce their change.
        PaintBill();
        NotifyBill();
    }

    public void OpenSupplier()
    {
        if (bill is not null)
            route(PurchasesIntent.Supplier(bill.Row.SupplierUid));
    }

    /// <summary>
    /// No permission is checked here, unlike in OpenPayment.
    /// </summary>
    public void OpenReceipt(Guid receiptUid) => route(PurchasesIntent.Receipt(receiptUid));

    public void OpenPayment(Guid paymentUid)
    {
        // When CanOpenPayments is false, the call does nothing.
        if (CanOpenPayments)
            route(PurchasesIntent.Payment(paymentUid));
    }

    /// <summary>Pays the open bill on the payments page.</summary>
    public void PayNow()
    {
        // Checks CanPay again because the method can be called directly. The explicit null test is
        // needed because nullable analysis does not follow the pattern inside CanPay.
        if (CanPay && bill is not null)
            route(PurchasesIntent.Pay(bill.Row.SupplierUid, bill.Row.BillUid));
    }

    /// <summary>Starts a return of goods against the open bill.</summary>
    public void StartReturn()
    {
        if (CanReturn && bill is not null)
            route(PurchasesIntent.NewReturn(bill.Row.BillUid));
    }

    /// <summary>Opens the bill's products in the bulk editor.</summary>
    public bool EditInBulk() => bill is not null && BulkEdit.Open(bill.Row.BillUid);

    /// <summary>Asks whether to void the open bill.</summary>
    public void BeginVoid()
    {
        if (!CanVoid)
            return;
        voidAsked = true;
        // Clears any earlier refusal so the fresh question opens blank.
        voidRefusal = string.Empty;
        Notify(nameof(IsVoidAsked));
        Notify(nameof(VoidRefusal));
    }

    /// <summary>
    /// Leaves voidRefusal as it is; the next BeginVoid clears it.
    /// </summary>
    public void CancelVoid()
    {
        voidAsked = false;
        Notify(nameof(IsVoidAsked));
    }

    /// <summary>Voids the open bill for the given reason; a refusal stays in the question.</summary>
    public async Task<bool> VoidAsync(string reason)
    {
        if (bill is null || !voidAsked)
            return false;
        // Both values are taken before the await, because the OpenBillAsync below replaces bill.
        var billUid = bill.Row.BillUid;
        var deliveriesStay = bill.Row.StockMovedBy == BillStockSource.Receipts;
        var outcome = await services.Void.InvokeAsync(services.Actors.BeginActionAs(),
            new VoidPurchaseBill(billUid, reason ?? string.Empty)).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal always shows the not-permitted text, whatever the cause.
            SetVoidRefusal(PurchaseBillsStringKeys.VoidRefuseNotPermitted);
            return false;
        }
        // The request was Executed but the void was not applied. Each verdict maps to its own
        // text, and any other verdict shows the general failure text.
        if (!outcome.Result.Applied)
        {
            SetVoidRefusal(outcome.Result.Verdict switch
            {
                BillVoidVerdict.UnknownBill => PurchaseBillsStringKeys.VoidRefuseMissing,
                BillVoidVerdict.AlreadyVoided => PurchaseBillsStringKeys.VoidRefuseAlready,
                BillVoidVerdict.HasPayments => PurchaseBillsStringKeys.VoidRefusePayments,
                BillVoidVerdict.HasReturns => PurchaseBillsStringKeys.VoidRefuseReturns,
                BillVoidVerdict.StockAlreadyMoved => PurchaseBillsStringKeys.VoidRefuseStock,
                BillVoidVerdict.FromTradeIn => PurchaseBillsStringKeys.VoidRefuseDoor,
                _ => PurchaseBillsStringKeys.VoidRefuseFailed,
            });
            return false;
        }

        // The question closes only when the void succeeds. On a refusal it stays open and shows
        // VoidRefusal.
        voidAsked = false;
        Notify(nameof(IsVoidAsked));
        // A bill put against deliveries received before it leaves them waiting for a bill again; otherwise its goods,
        // and a receipt saved with it, were taken back out.
        SetNotice(services.Localiser.Text(deliveriesStay
            ? PurchaseBillsStringKeys.NoticeVoidedReceipts
            : PurchaseBillsStringKeys.NoticeVoidedGoods));
        // Reads the bill again so its status, owed amount and Can flags show the void. If that
        // read fails, OpenBillAsync shows its own refusal, but this still returns true.
        await OpenBillAsync(billUid).ConfigureAwait(true);
        return true;
    }

    private void SetVoidRefusal(ResourceKey key)
    {
        voidRefusal = services.Localiser.Text(key);
        Notify(nameof(VoidRefusal));
    }

    /// <summary>
    /// Wraps services.Sources.UnitNames as a delegate, which each line view model receives.
    /// </summary>
    private PackUnitNameSource UnitNames => code => services.Sources.UnitNames(code);

    private void PaintBill()
    {
        BillLines.Clear();
        BillReceipts.Clear();
        BillPayments.Clear();
        if (bill is null)
            return;

        // Receipt uids must be distinct here, because ToDictionary throws on a repeated key.
        var receiptNumbers = bill.Receipts.ToDictionary(receipt => receipt.ReceiptUid, receipt => receipt.DocumentNumber);
        foreach (var receipt in bill.Receipts)
        {
            // The detail text fills the "date" and "amount" placeholders from an ordinal-keyed
            // dictionary.
            BillReceipts.Add(new BillReceiptLinkViewModel(receipt.ReceiptUid, receipt.DocumentNumber,
                services.Localiser.Text(PurchaseBillsStringKeys.ReceiptDetail, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = services.Formatter.DateAndTime(receipt.ReceivedAtUtc),
                    ["amount"] = services.Formatter.Amount(receipt.Total),
                })));
        }

        foreach (var payment in bill.Payments)
        {
            BillPayments.Add(new BillPaymentRowViewModel(payment.PaymentUid, payment.DocumentNumber,
                services.Formatter.DateAndTime(payment.OccurredAtUtc), services.Formatter.Amount(payment.Amount),
                payment.IsVoided ? services.Localiser.Text(PurchaseBillsStringKeys.PaymentVoided) : string.Empty));
        }

        // ShowsCost is read once and shared by all the lines.
        bool showsCost = ShowsCost;
        foreach (var line in bill.Lines)
        {
            // A line with no receipt uid, or with one not among the bill's receipts, shows an
            // empty receipt number.
            string receiptNumber = line.ReceiptUid is { } uid && receiptNumbers.TryGetValue(uid, out var number) ? number : string.Empty;
            BillLines.Add(new BillDocumentLineViewModel(line, receiptNumber, showsCost, services.Formatter, services.Localiser, UnitNames));
        }
    }

    /// <summary>
    /// The Can flags and HasDifferences depend on bill too, so they need notices along with the
    /// display texts.
    /// </summary>
    private void NotifyBill()
    {
        Notify(nameof(BillTitle));
        Notify(nameof(BillSupplier));
        Notify(nameof(BillStatusText));
        Notify(nameof(DocTotal));
        Notify(nameof(DocPaid));
        Notify(nameof(DocReturned));
        Notify(nameof(DocOwed));
        Notify(nameof(CanPay));
        Notify(nameof(CanReturn));
        Notify(nameof(CanVoid));
        Notify(nameof(HasDifferences));
    }
}
