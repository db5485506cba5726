/*
 * Previews a no-receipt exchange without writing anything. ExecuteAsync runs the shared
 * preparation with the replacement total and reviewOnly set to false, and gets back either a
 * refusal or a prepared document. A refusal becomes an ExchangeOutcome with no plan. A success is
 * wrapped as an ExchangeReturn plan for the caller to act on. The preparation and the business
 * currency are fixed at construction, and no writer or journal is called here.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// The exchange's preview half. It vets the items given back and prices the replacement
/// without recording anything. Its guard is the no-receipt return's own permission.
/// </summary>
public sealed class PlanNoReceiptExchangeOperation
    : GuardedOperation<NoReceiptExchange, ExchangeOutcome>
{
    private readonly NoReceiptPreparation preparation;
    private readonly TalroVia.Core.Monetary.Currency currency;

    internal PlanNoReceiptExchangeOperation(
        NoReceiptPreparation sharedPreparation, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, TalroVia.Core.Monetary.Currency businessCurrency)
        : base(audit, branchUid, registerUid)
    {
        preparation = sharedPreparation;
        currency = businessCurrency;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesReturn;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override Task<ExchangeOutcome> ExecuteAsync(
        UserActor actor, NoReceiptExchange request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Fills the three money slots of a refused outcome in the business currency.
        var zero = TalroVia.Core.Monetary.Money.Zero(currency);

        // This is the only one of the three operations that passes a replacement total. The review
        // and take operations pass null.
        var prepared = preparation.Prepare(actor, request.Return,
            replacementTotal: request.ReplacementTotal, reviewOnly: false);
        // A refusal keeps the preparation's verdict, line, today's price, drawer and cash details,
        // with a null plan.
        if (prepared.Refusal is { } refused)
            return Task.FromResult(new ExchangeOutcome(refused.Verdict, null, zero, zero, zero,
                refused.RemainingOnLine, refused.DrawerHolds, refused.RefundCash)
            {
                NoReceipt = refused.NoReceipt, LineIndex = refused.LineIndex,
                TodaysPrice = refused.TodaysPrice,
            });

        var document = prepared.Document;
        // RefundDue is the refunded amount less what the replacement absorbs. For example, 500
        // refunded with 300 applied leaves 200 due. On success RemainingOnLine and RefundCash stay
        // default.
        return Task.FromResult(new ExchangeOutcome(
            ReturnVerdict.Recorded,
            Plan: new ExchangeReturn(document, prepared.Settlement, prepared.Restock,
                prepared.Context, prepared.Applied),
            ReturnValue: prepared.Total,
            RefundDue: document.Refunded - prepared.Applied,
            SettledToKhata: document.SettledToKhata,
            RemainingOnLine: default,
            DrawerHolds: prepared.DrawerAfter,
            RefundCash: default));
    }
}
