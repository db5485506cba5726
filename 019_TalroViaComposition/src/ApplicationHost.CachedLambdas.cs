/*
 * Collects small named helpers and scope objects that the host uses in place of inline lambdas.
 * `CachedLambdas` holds stateless selectors, predicates and row mappers: uid and name pickers,
 * filters, fold steps for money sums, and converters from one record shape to another. Each scope
 * class carries the values one interaction needs as public fields and forwards its calls to
 * `ApplicationHost` methods, so those fields must be set before a delegate built from it runs. In
 * `TenderScope`, `ApproveCreditAsync` writes `granted`, and `ConfirmSaleAsync` reads it into the
 * draft, so an approval only reaches a sale if it is obtained before confirmation.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Migrations;
using TalroVia.Presentation;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Sync;
using TalroVia.Presentation.Theme;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class CachedLambdas
    {
        /// <summary>
        /// Runs the action at once when the caller is already on the UI thread. Otherwise it queues
        /// the action and returns, so a caller off the UI thread cannot assume the action has
        /// finished when this method returns.
        /// </summary>
        internal void RunOnUiThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                // Without this return the action would run inline and then be posted as well,
                // running twice.
                return;
            }

            Dispatcher.UIThread.Post(action);
        }

        internal Guid VoucherIssueUid(StoreCreditVoucherUse use) => use.IssueUid;

        internal bool IsAccountMethod(PaymentMethod method) => method.BehaviourClass == PaymentBehaviourClass.Account;

        internal bool IsTenderCommand(SalesCommandButtonViewModel button) => button.Command == SalesCommand.OpenPayment;

        internal bool IsDefaultActivePrinter(PrinterConfiguration printer) => printer.IsDefault && printer.IsActive;

        /// <summary>
        /// Returns a fresh empty string on every call, for places that need a text-producing
        /// delegate rather than a constant.
        /// </summary>
        internal string EmptyText() => string.Empty;

        internal ProductListShow LoadProductListShow() =>
            ProductListShowPreference.Load(ProductListShowPreference.DefaultPath);

        internal void SaveProductListShow(ProductListShow show) =>
            ProductListShowPreference.Save(ProductListShowPreference.DefaultPath, show);

        /// <summary>
        /// Fixed template text. Every caller of this method receives the same pattern, so changing
        /// it changes how all of them build variant codes.
        /// </summary>
        internal string VariantCodePattern() => "{PARENT}-{CODES}";

        /// <summary>
        /// This method and OwnerWindow2 to OwnerWindow6 behave identically: each resolves
        /// `MainWindow()` at the moment it is called, not when the delegate is created.
        /// </summary>
        internal TopLevel OwnerWindow1() => MainWindow();

        internal Guid ProductUid(Product product) => product.Uid;

        /// <summary>
        /// Reads `.Value` without a check, so callers must pass only products that have a parent.
        /// </summary>
        internal Guid ParentUid(Product product) => product.ParentUid.Value;

        /// <summary>
        /// Needs a non-null `SerialNo`: an empty string counts as no serial, and null throws.
        /// </summary>
        internal bool HasSerial(FinalisedReceiptLine line) => line.SerialNo.Length > 0;

        internal Guid BranchUid(Branch branch) => branch.Uid;

        internal string BranchName(Branch branch) => branch.Name;

        internal Guid LocationUid(TalroVia.Application.Settings.Location location) => location.Uid;

        internal string LocationName(TalroVia.Application.Settings.Location location) => location.Name;

        internal Guid RegisterUid(Register register) => register.Uid;

        internal string RegisterName(Register register) => register.Name;

        /// <summary>
        /// Only the uid and name carry over. Code, detail and flags are left blank, false or
        /// neutral, so the option shows as a plain name.
        /// </summary>
        internal PickerOption HistoryChoiceOption(SaleHistoryChoice choice) =>
            new PickerOption(choice.Uid, choice.Name, "", null, "", false, false, "", StatusTone.Neutral, false);

        internal Guid PaymentMethodUid(SaleHistoryPayment payment) => payment.MethodUid;

        internal string PaymentMethodName(SaleHistoryPayment payment) => payment.MethodName;

        /// <summary>
        /// Throws on null, unlike `IsPresentPart`, which treats null as empty.
        /// </summary>
        internal bool IsNonEmpty(string name) => name.Length > 0;

        /// <summary>
        /// Tuple equality makes this a grouping key: two return lines with the same sale line uid,
        /// the same scaled quantity and the same reason text produce equal keys. Reason matching is
        /// ordinal and case-sensitive.
        /// </summary>
        internal (Guid, long, string) ReturnLineKey(ReturnLine each) =>
            (each.SaleLineUid, each.Quantity.ScaledUnits, each.Reason);

        /// <summary>
        /// Receipt lines for returns carry only the name, quantity, unit price, gross amount and
        /// `InPack`. Every other receipt field is an empty string or null.
        /// </summary>
        internal FinalisedReceiptLine ReturnLineReceipt(ReturnLine line) =>
            new FinalisedReceiptLine(
                line.ProductName,
                null,
                line.Quantity,
                line.UnitPrice,
                line.Gross,
                "",
                "",
                "",
                "",
                null,
                null,
                line.InPack,
                null,
                "",
                null,
                "",
                null,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// The method uid is passed as text. The cash flag is true only for the `Cash` behaviour
        /// class, and the last flag is always false.
        /// </summary>
        internal FinalisedReceiptPayment ReturnSettlementReceipt(ReturnSettlement row) =>
            new FinalisedReceiptPayment(
                row.MethodUid.ToString(),
                row.MethodName,
                row.Amount,
                row.MethodClass == PaymentBehaviourClass.Cash,
                false);

        /// <summary>
        /// Same shape as `HistoryChoiceOption`, except that the product code fills the third field.
        /// </summary>
        internal PickerOption ProductPickOption(ProductPick pick) =>
            new PickerOption(pick.Uid, pick.Name, pick.Code, null, "", false, false, "", StatusTone.Neutral, false);

        /// <summary>
        /// Ordinal, case-sensitive comparison: "Pay" counts as not the pay tab.
        /// </summary>
        internal bool IsNotPayTab(string tab) => tab != "pay";

        internal TopLevel OwnerWindow2() => MainWindow();

        internal TopLevel OwnerWindow3() => MainWindow();

        /// <summary>
        /// `Environment.ProcessPath` can be null when the executable path is unavailable, so
        /// callers must handle null.
        /// </summary>
        internal string ProcessPath() => Environment.ProcessPath;

        internal string AppVersion() => SystemIdentity.AppVersion;

        internal string LoadTheme() => UiTheme.Load(App.ThemeFile);

        internal bool SaveTheme(string theme) => UiTheme.Save(App.ThemeFile, theme);

        /// <summary>
        /// Local time with its offset, not UTC.
        /// </summary>
        internal DateTimeOffset Now() => DateTimeOffset.Now;

        internal string TrimPart(string part) => part.Trim();

        /// <summary>
        /// Meant to follow `TrimPart`: whitespace-only parts trim to empty and are then rejected.
        /// Throws on null.
        /// </summary>
        internal bool IsFilledPart(string part) => part.Length > 0;

        internal bool IsPresentPart(string part) => part != null && part.Length > 0;

        /// <summary>
        /// Fold step over (amount, tax facts) pairs that adds only the amount. For example, a
        /// running sum of 10 with a line of 5 gives 15, and the tax facts are ignored here.
        /// </summary>
        internal Money AddLineAmount(Money sum, (Money, IReadOnlyList<SaleLineTaxFact>) line) => sum + line.Item1;

        /// <summary>
        /// Flattens each line's tax facts, so `AddTax` can total tax across all lines separately
        /// from the amounts.
        /// </summary>
        internal IEnumerable<SaleLineTaxFact> LineTaxFacts((Money, IReadOnlyList<SaleLineTaxFact>) line) => line.Item2;

        internal Money AddTax(Money sum, SaleLineTaxFact fact) => sum + fact.Tax;

        internal bool HasTaxFacts((Money, IReadOnlyList<SaleLineTaxFact>) line) => line.Item2.Count > 0;

        internal long MigrationVersion(Migration migration) => migration.Version;

        internal string LotSku(DatedDevCatalogueLot each) => each.Lot.Sku;

        /// <summary>
        /// A cell becomes numeric only when `Number` holds a decimal. For example, Display "12.50"
        /// with Number 12.5 exports as numeric 12.5, while the same display with a null Number
        /// exports as text "12.50".
        /// </summary>
        internal IReadOnlyList<TableExportCell> ToExportRow(IReadOnlyList<RecordExportCell> row) =>
            [.. row.Select(cell => cell.Number is decimal number
                ? TableExportCell.Numeric(cell.Display, number)
                : TableExportCell.Text(cell.Display))];

        /// <summary>
        /// Drops zero deltas so no adjustment line is built for a product whose stock does not
        /// change.
        /// </summary>
        internal bool HasStockDelta(BulkEditStockChange change) => !change.Delta.IsZero;

        internal MovementReason StockChangeReason(BulkEditStockChange change) => change.Reason;

        /// <summary>
        /// The fourth argument is always null and the fifth always false for bulk-edit stock
        /// changes. Only the product, delta and batch vary.
        /// </summary>
        internal AdjustmentLineRequest ToAdjustmentLine(BulkEditStockChange change) =>
            new AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid, null, false);

        /// <summary>
        /// A missing file, a missing directory or a denied read returns null instead of throwing:
        /// the missing-file and missing-directory exceptions derive from `IOException`. Other
        /// failures, such as an invalid path argument, still propagate.
        /// </summary>
        internal byte[] TryReadAllBytes(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Measures from the high-resolution counter's zero timestamp, not from any start point
        /// recorded by this class.
        /// </summary>
        internal TimeSpan ElapsedSinceStart() => Stopwatch.GetElapsedTime(0L);

        /// <summary>
        /// Converts each enum by its numeric value. The source and target enums must keep matching
        /// underlying values, or decisions silently map to the wrong action, reason or use.
        /// </summary>
        internal ProductTidyDecision ToTidyDecision(MoveToLibraryDecision each) =>
            new ProductTidyDecision(each.ProductUid, (ProductTidyAction)each.Action, (ProductTidyWhy)each.Why, (ProductTidyUse)each.Uses);

        internal bool IsLiveCategory(Category category) => !category.IsArchived;

        /// <summary>
        /// The archived flag is true only for `ProductState.Archived`. Any other state counts as
        /// live.
        /// </summary>
        internal LabelSizeAttributeChoice ToLabelAttributeChoice(ProductAttribute attribute) =>
            new LabelSizeAttributeChoice(attribute.Uid, attribute.Name, attribute.Code, attribute.State == ProductState.Archived);

        internal TopLevel OwnerWindow4() => MainWindow();

        /// <summary>
        /// This pair and the `Code` pair below share the same rule: an assignment without a pack
        /// uid belongs to the product itself.
        /// </summary>
        internal bool IsProductLevelBarcode(BarcodeAssignment assigned) => !assigned.PackUid.HasValue;

        internal string ProductLevelBarcodeValue(BarcodeAssignment assigned) => assigned.Value;

        internal bool IsProductLevelCode(BarcodeAssignment assigned) => !assigned.PackUid.HasValue;

        internal string ProductLevelCodeValue(BarcodeAssignment assigned) => assigned.Value;

        /// <summary>
        /// Lines with zero or negative copies are excluded from a label run.
        /// </summary>
        internal bool HasCopies(LabelRunSourceLine line) => line.Copies > 0;

        /// <summary>
        /// Variant uids are set only when the pick reports variants and the list is present.
        /// Otherwise `VariantUids` stays null, not an empty list, so consumers must check for null.
        /// </summary>
        internal LabelRunProductMatch ToLabelRunMatch(ProductPick pick)
        {
            IReadOnlyList<Guid> variantUids = null;
            if (pick.HasVariants && pick.Variants is { } variants)
            {
                variantUids = [.. variants.Select(VariantUid)];
            }

            // The flag is always false and the linked uid always `Guid.Empty` for matches built
            // from a pick.
            return new LabelRunProductMatch(pick.Uid, pick.Name, false, Guid.Empty) { VariantUids = variantUids };
        }

        internal Guid VariantUid(ParentVariant variant) => variant.Uid;

        /// <summary>
        /// Builds a new registry over the caller's connection on each call. The connection stays
        /// owned and disposed by the caller.
        /// </summary>
        internal DeviceRecord ReadOwnDevice(DatastoreConnection connection) =>
            new DeviceRegistry(connection).ReadSelf();

        internal TopLevel OwnerWindow5() => MainWindow();

        internal TopLevel OwnerWindow6() => MainWindow();

        internal bool IsBoughtLevel(PackLevel each) => each.IsBought;

        /// <summary>
        /// Any verdict other than `Ok` counts as rejected.
        /// </summary>
        internal bool IsRejectedSerial(SerialLineResult line) => line.Verdict != SerialLineVerdict.Ok;

        /// <summary>
        /// Produces the verdict's enum name, a space, then the code.
        /// </summary>
        internal string DescribeSerial(SerialLineResult line) => $"{line.Verdict} {line.Code}";

        internal bool IsSaleEntry(StockLedgerEntry entry) => entry.Reason == MovementReason.Sale;

        /// <summary>
        /// An entry counts as inbound only when its delta is positive and its reason is neither
        /// `TransferIn` nor `SaleReturn`. For example, +3 with `TransferIn` gives false, and -2
        /// gives false whatever the reason.
        /// </summary>
        internal bool IsInboundEntry(StockLedgerEntry entry) =>
            entry.QuantityDelta.ToDecimal() > 0m
            && entry.Reason != MovementReason.TransferIn
            && entry.Reason != MovementReason.SaleReturn;

        /// <summary>
        /// The kind is derived from the raw code and then used both to canonicalise the code and as
        /// the stored kind, so both always agree.
        /// </summary>
        internal DeviceCode ToDeviceCode(string code) =>
            new DeviceCode(DeviceCodes.Canonical(DeviceCodes.KindOf(code), code), DeviceCodes.KindOf(code));

        /// <summary>
        /// Passes a lambda so the owner window is looked up when it is needed, not when this call
        /// is made.
        /// </summary>
        internal Task<PayslipOpenResult> OpenPayslipAsync(string phone, string message) =>
            PayslipWhatsApp.OpenAsync(() => MainWindow(), phone, message);

        /// <summary>
        /// `Guid.Empty` marks a line with no product, and such lines are filtered out.
        /// </summary>
        internal bool HasProduct((Guid, Quantity) pair) => pair.Item1 != Guid.Empty;

        internal (Guid, Quantity) ToProductQuantity(TransferLineRequest line) => (line.ProductUid, line.Quantity);
    }

    /// <summary>
    /// Holds the values one line-discount edit needs, so the retyped discount text can be applied
    /// to that same screen, cart and line later.
    /// </summary>
    private sealed class LineDiscountScope
    {
        public ApplicationHost host;

        public global::TalroVia.Presentation.ViewModels.SalesViewModel screen;

        public global::TalroVia.Application.Sales.SalesCart cart;

        public global::TalroVia.Composition.ApplicationHost.CartLineEditors editors;

        public global::TalroVia.Domain.Sales.CartLineInput line;

        internal Task ApplyDiscountAsync(string retyped) =>
            host.ApplyLineDiscountAsync(screen, cart, editors, line, retyped);
    }

    /// <summary>
    /// Holds one payment session's state. `granted` is mutable: it is filled by credit approval and
    /// consumed when the sale is confirmed.
    /// </summary>
    private sealed class TenderScope
    {
        public ApplicationHost host;

        public global::TalroVia.Application.Sales.SaleConfirmation confirmation;

        public global::TalroVia.Application.Sales.SalesCart cart;

        public global::TalroVia.Application.Security.UserActor actor;

        public global::TalroVia.Domain.Customers.CreditApproval? granted;

        public global::TalroVia.Application.Sales.ExchangeReturn exchange;

        public global::TalroVia.Presentation.ViewModels.PaymentViewModel tenderModel;

        public global::TalroVia.Application.Payments.PaymentSession session;

        public global::TalroVia.Presentation.ViewModels.SalesViewModel screen;

        public global::TalroVia.Composition.ApplicationHost.CartLineEditors editors;

        internal async Task<SaleConfirmationOutcome> ConfirmSaleAsync(PaymentComposition composition, CancellationToken cancellation)
        {
            SaleCorrection correction = host.CorrectionForDraft();
            // Falls back to an empty name when no correction is in progress.
            string customerName = host.correctionInProgress?.CustomerName ?? string.Empty;
            // Voucher uids are derived from the same list as the voucher uses, so the two stay in
            // step. Both are empty when there is no tender model or it has no uses.
            SaleDraft draft = host.DraftOf(cart, composition, actor.UserUid) with
            {
                CreditApproval = granted,
                Exchange = exchange,
                Correction = correction,
                StoreCreditVoucherUids = [.. (tenderModel?.VoucherUses ?? Array.Empty<StoreCreditVoucherUse>()).Select(use => use.IssueUid)],
                StoreCreditVoucherUses = tenderModel?.VoucherUses ?? Array.Empty<StoreCreditVoucherUse>(),
            };

            SaleConfirmationOutcome outcome = await confirmation.ActivateAsync(draft, cart, actor, null, cancellation);
            // Runs before the screen and the display are updated, whether or not the outcome
            // completed the sale.
            host.ReportCreditLeftByCorrection(outcome, correction, customerName);
            // A finished sale's next cart starts as walk-in, as after a hold.
            if (outcome.Completion is { } completed)
            {
                screen.ResetCustomerAfterSale(completed);
            }
            // The customer display holds the finished sale until the next sale's first item.
            if (outcome.Completion?.Receipt is { } receipt)
            {
                host.customerDisplay?.SetCompleted(global::TalroVia.Application.CustomerDisplay.CustomerDisplayProjector.ProjectCompleted(receipt));
            }
            return outcome;
        }

        /// <summary>
        /// Abandoning drops the payment session first and then clears the tender from the customer
        /// display, so the display never outlives the session it shows. A sale the finalisation refused
        /// has already confirmed its session but written nothing: its operation, still open, is
        /// abandoned on the journal itself.
        /// </summary>
        internal void AbandonTender()
        {
            if (session.IsResolved) host.Operations.Abandon(session.Operation, host.Clock.Effective);
            else host.PaymentCancellation.Abandon(session);
            host.ClearCustomerDisplayTender();
        }

        /// <summary>
        /// Credit is judged against the cart's customer, what this session has already tendered on
        /// credit, and the new request.
        /// </summary>
        internal CreditVerdict EvaluateCredit(Money requested) =>
            host.CustomerCredit.Evaluate(cart.CustomerUid, session.CreditTendered, requested);

        internal async Task<CreditApproval?> ApproveCreditAsync(Money requested, CreditVerdict verdict, string reason, CancellationToken cancellation)
        {
            // Assigns and returns the approval. A null result overwrites any earlier approval, so
            // a later confirmation carries no credit approval.
            return granted = await host.AcquireCreditApprovalAsync(cart.CustomerUid, requested, verdict, screen, actor, reason, cancellation);
        }

        internal Task RemoveInvoiceDiscountAsync() =>
            host.RemoveInvoiceDiscountAsync(screen, cart, editors);

        internal Task ReopenTenderAsync() =>
            host.OpenPaymentAsync(screen, cart, editors, tenderModel?.SelectedMethodUid ?? Guid.Empty);
    }

    private sealed class LanguageScope
    {
        public global::TalroVia.Presentation.Localisation.LanguageTag language;

        /// <summary>
        /// Matches a choice by equality with the captured language tag, for selecting the current
        /// language in a list.
        /// </summary>
        internal bool IsChosen(LanguageChoice choice) => choice.Language == language;
    }

    private sealed partial class NoReceiptSearchScope
    {
        public ApplicationHost host;

        public global::TalroVia.Application.Security.UserActor actor;

        public string wanted;

        /// <summary>
        /// Looks the unit up through the host's unit service each time it is called, so the lookup
        /// reflects that service's current state.
        /// </summary>
        internal UnitDefinition FindUnit(string code) => host.Units.Find(code);
    }
}
