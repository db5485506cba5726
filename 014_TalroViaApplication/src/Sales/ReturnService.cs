/*
 * Builds the return, exchange, void and correction operations from one set of stores, lookups and
 * callbacks, and exposes them as properties for callers to invoke. Optional arguments get
 * fallbacks before use: a store-credit lookup that yields null and a fixed default refund policy,
 * each shared by the operations that take it. The take-return operation is built first because the
 * exchange planner and the return corrector both receive it. Sale correction, return correction
 * and return voiding are created only when their optional sources are supplied, so those
 * properties may be null.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
namespace TalroVia.Application.Sales;
public sealed class ReturnService {
    public ReturnService(IReturnStore returns, IReturnDocumentWriter writer,
        IVoidDocumentWriter voidWriter, ISaleHistoryStore sales, IPartyLedgerStore ledger,
        IStockedProductQuery products, IStockLedgerQuery stockLedger,
        IStockPositionQuery positions, IProductNameQuery productNames,
        Func<Guid, string> customerName, Func<Guid, Money> drawer,
        Func<Guid> openSession, Func<(Guid, NumberingSeries)> series,
        Func<BusinessDayCalendar> calendar, Func<RefundMethod> cashMethod, Func<IReadOnlyList<RefundMethod>> refundMethods, Func<string> reasons, Func<Guid> quarantineLocation,
        IIdGenerator ids, IClock clock, IAuditWriter audit, Func<DateOnly> businessDay, Func<Guid> location,
        Guid branchUid, Guid? registerUid, Currency currency, Func<RefundMethod?>? storeCreditMethod = null, Func<string>? exchangeCreditName = null, IRefundPolicySource? refundPolicy = null, OperationJournal? journal = null, int deviceOrdinal = 0,
        ISaleCorrectionSource? correctionSource = null, IReturnCorrectionSource? returnCorrectionSource = null, IReturnCorrectionWriter? returnCorrectionWriter = null,
        NoReceiptDependencies? noReceipt = null,
        ReturnWindowDependencies? returnWindow = null,
        ReturnVoidDependencies? returnVoid = null) {
        // Only the required dependencies are checked here. The optional ones after currency are
        // passed on as they are, null included, except the three that get fallbacks below.
        ArgumentNullException.ThrowIfNull(returns); ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(voidWriter); ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(ledger); ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(stockLedger); ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(productNames); ArgumentNullException.ThrowIfNull(customerName);
        ArgumentNullException.ThrowIfNull(drawer); ArgumentNullException.ThrowIfNull(openSession);
        ArgumentNullException.ThrowIfNull(series); ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(cashMethod); ArgumentNullException.ThrowIfNull(refundMethods); ArgumentNullException.ThrowIfNull(reasons);
        ArgumentNullException.ThrowIfNull(quarantineLocation); ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock); ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(businessDay); ArgumentNullException.ThrowIfNull(location);
        // A missing store-credit lookup becomes one that returns null, so Take and PlanExchange
        // share a single non-null delegate.
        Func<RefundMethod?> credit = storeCreditMethod ?? (() => null);
        // One policy source, defaulting to a fixed RefundPolicy.Default, is shared by every
        // operation here that takes a policy, so they refund under the same rules.
        var policy = refundPolicy ?? new FixedRefundPolicySource(RefundPolicy.Default);
        // The journal, device ordinal and return-window dependencies reach only this operation.
        Take = new TakeReturnOperation(returns, writer, sales, ledger, products, stockLedger,
            drawer, openSession, series, calendar, cashMethod, refundMethods, reasons, quarantineLocation, ids, clock, audit, businessDay, location,
            branchUid, registerUid, currency, credit, policy, journal, deviceOrdinal, returnWindow);
        // The exchange planner is given the Take instance built above rather than its own. A
        // missing exchange-credit name becomes a function that returns an empty string.
        PlanExchange = new PlanExchangeOperation(Take, returns, ledger, drawer, series, calendar, cashMethod, refundMethods, credit, exchangeCreditName ?? (() => string.Empty), ids, clock, audit, businessDay, location, branchUid, registerUid, currency, policy);
        TakeWithoutInvoice = new TakeNoInvoiceReturnOperation(
            returns, writer, ledger, products, positions, productNames, drawer, openSession, series, calendar, cashMethod, reasons, quarantineLocation, ids, clock, audit,
            businessDay, location, branchUid, registerUid, currency, policy, noReceipt);
        // One NoReceiptPreparation instance is shared by the no-receipt exchange planner and the
        // no-receipt reviewer. TakeWithoutInvoice is given the same kinds of dependencies
        // directly, including a possibly null noReceipt.
        NoReceiptPreparation noReceiptService = new(returns, ledger, products, positions, productNames,
            drawer, openSession, series, calendar, cashMethod, reasons, quarantineLocation, ids, clock,
            businessDay, location, currency, policy, noReceipt);
        PlanExchangeWithoutReceipt = new PlanNoReceiptExchangeOperation(noReceiptService, audit, branchUid, registerUid, currency);
        ReviewWithoutReceipt = new ReviewNoReceiptReturnOperation(noReceiptService,
            audit, branchUid, registerUid);
        // Voiding a sale is built unconditionally and is the only operation given voidWriter.
        Void = new VoidSaleOperation(returns, voidWriter, sales, ledger,
            openSession, ids, clock, audit, businessDay, branchUid, registerUid, currency);
        // Correct is null unless correctionSource is supplied, so callers must test it before use.
        Correct = correctionSource is null ? null : new PrepareSaleCorrectionOperation(
            returns, correctionSource, openSession, ids, clock, audit, businessDay, branchUid, registerUid, currency);
        // Both the correction source and the correction writer are needed; with either one
        // missing, CorrectReturn is null. When built, it reuses Take.
        CorrectReturn = returnCorrectionSource is null || returnCorrectionWriter is null ? null : new CorrectReturnOperation(
            Take, returns, returnCorrectionSource, returnCorrectionWriter, stockLedger,
            openSession, audit, branchUid, registerUid, currency);
        // VoidReturn is built only when returnVoid dependencies are given.
        VoidReturn = returnVoid is null ? null : new VoidReturnOperation(
            returns, returnVoid, stockLedger, products, openSession, ids, clock, audit,
            businessDay, branchUid, registerUid, currency);
        // The same store instances handed to the operations are exposed for direct queries.
        Returns = returns;
        Sales = sales;
    }
    public TakeReturnOperation Take { get; }
    public PlanExchangeOperation PlanExchange { get; }
    public TakeNoInvoiceReturnOperation TakeWithoutInvoice { get; }
    public PlanNoReceiptExchangeOperation PlanExchangeWithoutReceipt { get; }
    public ReviewNoReceiptReturnOperation ReviewWithoutReceipt { get; }
    public VoidSaleOperation Void { get; }
    public PrepareSaleCorrectionOperation? Correct { get; }
    public CorrectReturnOperation? CorrectReturn { get; }
    public VoidReturnOperation? VoidReturn { get; }
    public IReturnStore Returns { get; }
    public ISaleHistoryStore Sales { get; }
}
