/*
 * Checks a quick purchase before it is recorded, fills the done screen afterwards, clears the page
 * for the next purchase and forwards dialog events. Validate runs its checks in a fixed order and
 * stops at the first group that fails, reporting it through field messages, a notifier warning or
 * a focus request. ShowDoneAsync lists the written documents and builds the summary sentences,
 * reading the supplier balance through the preview service only when canSeeBalance is set. Reset
 * clears all typed and done state, bumps documentVersion and previewGeneration, and takes a fresh
 * client key. The event handlers hand their work to OnSupplierAdded, AfterDialog or
 * AddCreatedProductAsync.
 */
using System.ComponentModel;

using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Sales;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using BalanceDirection = TalroVia.Domain.Customers.BalanceDirection;

namespace TalroVia.Presentation.ViewModels;
public sealed partial class QuickPurchasePageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IPageKeepGate, IDraftSource
{
    /// <summary>
    /// Needs at least six characters, all ASCII digits: "123456" passes, while "12345", "12a456"
    /// and the empty string do not.
    /// </summary>
    private static bool LooksLikeBarcode(string text)
        => text.Length >= 6 && text.All(char.IsAsciiDigit);

    /// <summary>
    /// The out values are set to an empty supplier, no lines and zero paid before any check, so
    /// every false return hands back these defaults. Only the final success path sets real values.
    /// </summary>
    private bool Validate(out Guid supplier, out PurchaseLine[] lines, out Money paid)
    {
        supplier = Guid.Empty;
        lines = [];
        paid = Money.Zero(services.Currency);

        if (selectedSupplier?.Key is not Guid guid)
        {
            // Only the supplier message changes; the current paid message is passed back so it
            // stays.
            SetFieldMessages(Localiser.Text(QuickPurchaseStringKeys.VSupplierRequired), paidMessage);
            return false;
        }

        if (Lines.Count == 0)
        {
            notifier.Warning(Localiser.Text(QuickPurchaseStringKeys.VNoLines));
            return false;
        }

        // Lines with no quantity at all are handled before the per-line checks.
        var empty = Lines.Where(line => line.HasNoQuantity).ToArray();
        if (empty.Length > 0)
        {
            // Device lines are not refused in their quantity box, but they still count towards the
            // empty total.
            foreach (var line in empty.Where(line => !line.IsDeviceLine))
            {
                line.Quantity.Refuse(Localiser.Text(QuickPurchaseStringKeys.VQuantity));
            }

            // For example, three empty lines of which one came with a main product gives Show(3,
            // 1).
            EmptyLines.Show(empty.Length, empty.Count(line => line.CameWithMainProduct));
            return false;
        }

        // Reached only once no line is empty.
        EmptyLines.Hide();

        var linesAreComplete = true;
        LineBoxFocusEventArgs? firstBadBox = null;
        foreach (var line in Lines)
        {
            var quantityIsPositive = line.Quantity.Check().Blocks is false;
            // When cost is not shown, the cost box is not checked and counts as accepted.
            var costAccepted = showsCost
                ? line.Cost.Check().Blocks is false
                : true;

            // The quantity box can pass its own check while the typed quantity is missing or has
            // no positive scaled units, such as zero, so that case is refused here.
            if (quantityIsPositive && line.TypedQuantity is not { ScaledUnits: > 0 })
            {
                line.Quantity.Refuse(Localiser.Text(QuickPurchaseStringKeys.VQuantity));
                quantityIsPositive = false;
            }

            // An expiry typed that is no real date is refused in words, not dropped.
            if (line.ShowsExpiry && line.ExpiryDate is null && line.ExpiryText is { Length: > 0 } typedExpiry
                && InputMessages.Text(Localiser, line.ExpiryRule.Validate(typedExpiry)) is { } notADate)
            {
                line.Refuse(notADate);
                firstBadBox ??= new LineBoxFocusEventArgs(line, LineBox.Expiry);
            }

            // IsRefused also catches a refusal made by the expiry check just above.
            if (quantityIsPositive is false || costAccepted is false || line.IsRefused)
            {
                linesAreComplete = false;
            }

            // Ask the price boxes to refuse now and remember the first one so the cashier lands there.
            if (line.Prices.Check() is { } badBox)
            {
                linesAreComplete = false;
                firstBadBox ??= new LineBoxFocusEventArgs(line, badBox);
            }
        }

        // Only an expiry or price failure sets firstBadBox, so a failure in quantity or cost alone
        // warns without a focus request.
        if (linesAreComplete is false)
        {
            notifier.Warning(Localiser.Text(QuickPurchaseStringKeys.VFixLines));
            if (firstBadBox is not null)
            {
                LineBoxFocusRequested?.Invoke(this, firstBadBox);
            }
            return false;
        }

        // OfType drops any line whose ToPurchaseLine result is not a PurchaseLine, including null.
        // A shorter array therefore means at least one line could not be converted.
        var purchaseLines = Lines
            .Select(line => line.ToPurchaseLine())
            .OfType<PurchaseLine>()
            .ToArray();

        if (purchaseLines.Length != Lines.Count)
        {
            notifier.Warning(Localiser.Text(QuickPurchaseStringKeys.VFixLines));
            return false;
        }

        // The single | evaluates both checks even when the first fails.
        if (SellerCnicIsComplete() is false | SellerOfDevicesIsComplete() is false)
        {
            // Say it before the record stops a line later.
            notifier.Warning(Localiser.Text(QuickPurchaseStringKeys.VSellerDetails));
            return false;
        }

        if (TryReadPaid(out paid) is false)
        {
            // Keeps the supplier message and replaces only the paid message.
            SetFieldMessages(supplierMessage, Localiser.Text(QuickPurchaseStringKeys.VPaidInvalid));
            return false;
        }

        supplier = guid;
        lines = purchaseLines;
        return true;
    }

    private async Task ShowDoneAsync(PurchaseOutcome result, Guid supplier, string adds, CancellationToken cancellationToken)
    {
        documents.Clear();
        documents.Add(new QuickWrittenDocument(
            Words["done_receipt_label"],
            result.ReceiptNumber));
        documents.Add(new QuickWrittenDocument(
            Words["done_bill_label"],
            result.DocumentNumber));
        // A payment number is listed only when the outcome carries a payment uid.
        if (result.PaymentUid != Guid.Empty)
        {
            documents.Add(new QuickWrittenDocument(
                Words["done_payment_label"],
                result.PaymentNumber));
        }
        receiptUid = result.ReceiptUid;
        billUid = result.BillUid;

        doneAdded = Say(QuickPurchaseStringKeys.DoneAdded, ("adds", adds));
        if (result.Replayed)
        {
            notifier.Info(Localiser.Text(QuickPurchaseStringKeys.DoneReplayed));
        }

        // The duplicate warning quotes the trimmed bill number next to the number of the existing
        // document.
        doneWarning = result.DuplicateOfDocumentNumber.Length > 0
            ? Say(QuickPurchaseStringKeys.DoneDuplicate,
                ("number", billNumber.Trim()),
                ("document", result.DuplicateOfDocumentNumber))
            : string.Empty;
        doneBalance = string.Empty;

        var name = selectedSupplier?.Title ?? string.Empty;
        if (canSeeBalance)
        {
            // Asks the preview service with no lines and zero paid, so the answer carries only the
            // current balance. ConfigureAwait(true) resumes on the captured context before the
            // fields below are written.
            var read = await Task.Run(
                () => services.Preview.InvokeAsync(
                    services.Actors.BeginActionAs(),
                    new QuickPurchasePreviewQuestion(supplier, [], Money.Zero(services.Currency)),
                    cancellationToken),
                cancellationToken)
                .ConfigureAwait(true);

            // If the question is not executed or no balance is returned, doneBalance stays empty.
            if (read.Verdict is GuardVerdict.Executed && read.Result.BalanceNow is { } balance)
            {
                // ShopOwes and CustomerOwes each get a sentence with the formatted amount; any
                // other direction says the account is clear.
                doneBalance = balance.Direction switch
                {
                    BalanceDirection.ShopOwes => Say(QuickPurchaseStringKeys.DoneOwe,
                        ("supplier", name),
                        ("balance", formatter.Amount(balance.Amount))),
                    BalanceDirection.CustomerOwes => Say(QuickPurchaseStringKeys.DoneTheyOwe,
                        ("supplier", name),
                        ("balance", formatter.Amount(balance.Amount))),
                    _ => Say(QuickPurchaseStringKeys.DoneClear, ("supplier", name))
                };
            }
        }

        // isDone is set only after the balance read has finished.
        isDone = true;
        previewGeneration++;
        NotifyDone();
    }

    /// <summary>
    /// Passes an empty property name, which by the PropertyChanged convention signals that every
    /// property may have changed.
    /// </summary>
    private void NotifyDone() => Notify(string.Empty);

    /// <summary>
    /// Paid text counts only once the paid box has been touched and holds text.
    /// </summary>
    private bool HasAnythingTyped()
        => Lines.Count > 0
           || billNumber.Length > 0
           || selectedSupplier is not null
           || (paidTouched && paidText.Length > 0);

    private void Reset(bool keepSupplier, bool focus = true)
    {
        // Bumped before anything is cleared.
        documentVersion++;
        Lines.Clear();
        ClearScan();
        refusal = string.Empty;
        supplierMessage = string.Empty;
        paidMessage = string.Empty;
        sellerCnic = string.Empty;
        sellerCnicMessage = string.Empty;
        sellerAddress = string.Empty;
        sellerOwns = false;
        sellerOwnsMessage = string.Empty;
        billNumber = string.Empty;
        paidText = string.Empty;
        paidTouched = false;
        preview = null;
        previewGeneration++;
        documents.Clear();
        receiptUid = Guid.Empty;
        billUid = Guid.Empty;
        doneAdded = string.Empty;
        doneBalance = string.Empty;
        doneWarning = string.Empty;
        doneCredit = string.Empty;
        // Credit use goes back to on for each new purchase.
        useCredit = true;

        if (keepSupplier is false)
        {
            selectedSupplier = null;
        }

        // Each reset takes a fresh client key, so the next purchase does not reuse the previous
        // one's key.
        clientKey = services.NewClientKey();
        Notify(string.Empty);
        // Callers pass focus as false to reset without moving focus to the scan box.
        if (focus)
        {
            ScanFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Notifies HasRefusal as well as Refusal, so both the text and its visibility refresh.
    /// </summary>
    private void SetRefusal(string sentence)
    {
        refusal = sentence;
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    private void SayScan(string sentence)
    {
        notifier.Warning(sentence);
    }

    /// <summary>
    /// Both messages are always replaced, so callers pass the current value for the one they mean
    /// to keep.
    /// </summary>
    private void SetFieldMessages(string supplier, string paid)
    {
        supplierMessage = supplier;
        paidMessage = paid;
        Notify(nameof(SupplierMessage));
        Notify(nameof(PaidMessage));
    }

    /// <summary>
    /// Notifies each scan-related property, including the Has flags, after clearing the choices and
    /// text.
    /// </summary>
    private void ClearScan()
    {
        choicesNote = string.Empty;
        ScanChoices.Clear();
        scanText = string.Empty;
        Notify(nameof(ScanText));
        Notify(nameof(ChoicesNote));
        Notify(nameof(HasChoicesNote));
        Notify(nameof(HasScanChoices));
    }

    private void OnDialogPropertyChanged(object? sender, PropertyChangedEventArgs args)
        => RaiseDialogs();

    /// <summary>
    /// A created supplier, a selected supplier and a created customer all go through
    /// OnSupplierAdded.
    /// </summary>
    private void OnSupplierCreated(object? sender, SupplierCreated created)
        => OnSupplierAdded(created.SupplierUid);

    private void OnSupplierSelected(object? sender, Guid uid)
        => OnSupplierAdded(uid);

    private void OnCreateClosed(object? sender, EventArgs args) => AfterDialog();

    /// <summary>
    /// The returned task is discarded, so the handler returns without waiting for the product to be
    /// added.
    /// </summary>
    private void OnProductCreated(object? sender, QuickProductCreated created)
        => _ = AddCreatedProductAsync(created);

    private void OnProductDialogClosed(object? sender, EventArgs args) => AfterDialog();

    private void OnCustomerCreated(object? sender, QuickCustomerCreated created)
        => OnSupplierAdded(created.CustomerUid);

    private void OnCustomerDialogClosed(object? sender, EventArgs args) => AfterDialog();

    /// <summary>
    /// Carries a parent product's facts, its variant family, the facts keyed by uid and the library
    /// pick together as one record.
    /// </summary>
    private sealed record FamilyChoice(
        ReceiptProductFacts Parent,
        ParentVariantSet Family,
        IReadOnlyDictionary<Guid, ReceiptProductFacts> Facts,
        LibraryPick Library);
}
