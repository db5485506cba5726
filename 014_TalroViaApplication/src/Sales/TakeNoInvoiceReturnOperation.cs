/*
 * Records a no-invoice return. It first replays a document already stored under the request's
 * idempotency key. Otherwise it runs the preparation built in the constructor, and only if that
 * raises no refusal does it hand the document, settlement, restock and context to the writer. Each
 * of the three catch paths calls Abandon before returning or rethrowing, so a credit operation
 * reserved during preparation is released in the journal when the write does not go through.
 */
using System.Collections.Immutable;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Records a return that has no invoice. It prepares the return document and writes it. If
/// the write fails, it abandons the reserved credit operation. A repeated idempotency key
/// replays the document already recorded. The operation is guarded by
/// <see cref="Permissions.SalesReturn"/>.
/// </summary>
public sealed class TakeNoInvoiceReturnOperation : GuardedOperation<NoInvoiceReturn, ReturnOutcome>
{
    private readonly IReturnDocumentWriter writer;
    private readonly NoReceiptPreparation preparation;
    private readonly IClock clock;
    /// <summary>
    /// Taken from the dependencies, so it is null when none are supplied. Abandon dereferences it
    /// only when a credit operation exists.
    /// </summary>
    private readonly OperationJournal? journal;

    /// <summary>
    /// Most arguments pass straight into a private NoReceiptPreparation. Only the writer, clock and
    /// journal are kept here, for the write and abandon steps.
    /// </summary>
    internal TakeNoInvoiceReturnOperation(
        IReturnStore returnStore,
        IReturnDocumentWriter documentWriter,
        Customers.IPartyLedgerStore partyLedger,
        Inventory.IStockedProductQuery stockedProducts,
        Inventory.IStockPositionQuery stockPositions,
        Inventory.IProductNameQuery productNames,
        Func<Guid, Money> drawerHolds,
        Func<Guid> session,
        Func<(Guid NumberingPolicyUid, NumberingSeries Series)> numbering,
        Func<BusinessDayCalendar> businessCalendar,
        Func<RefundMethod> cash,
        Func<string?> returnReasons,
        Func<Guid> quarantine,
        IIdGenerator idGenerator,
        IClock effectiveClock,
        IAuditWriter audit,
        Func<DateOnly> today,
        Func<Guid> sellableLocation,
        Guid branchUid,
        Guid? registerUid,
        Currency businessCurrency,
        IRefundPolicySource refundPolicy,
        NoReceiptDependencies? dependencies)
        : base(audit, branchUid, registerUid)
        => (writer, clock, journal, preparation) = (
            documentWriter,
            effectiveClock,
            dependencies?.Journal,
            new NoReceiptPreparation(returnStore, partyLedger, stockedProducts, stockPositions,
                productNames, drawerHolds, session, numbering, businessCalendar, cash,
                returnReasons, quarantine, idGenerator, effectiveClock, today, sellableLocation,
                businessCurrency, refundPolicy, dependencies));

    protected override PermissionKey RequiredPermission => Permissions.SalesReturn;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override async Task<ReturnOutcome> ExecuteAsync(
        UserActor actor, NoInvoiceReturn request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Checking the key before preparing means a repeat request returns the stored document,
        // flagged Replayed, without preparing or reserving anything.
        var replayed = preparation.Replay(request.IdempotencyKey);
        if (replayed is not null)
            return new(ReturnVerdict.Recorded, replayed, default, default, default) { Replayed = true };

        var prepared = preparation.Prepare(actor, request, replacementTotal: null,
            reviewOnly: false);
        // A refusal is returned as is. No write or abandon is needed, because the writer was never
        // reached.
        if (prepared.Refusal is { } refused)
            return refused;

        try
        {
            var recorded = await writer.WriteAsync(prepared.Document,
                prepared.Settlement, prepared.Restock, prepared.Context, cancellationToken)
                .ConfigureAwait(false);
            return new ReturnOutcome(ReturnVerdict.Recorded, recorded,
                default, prepared.DrawerAfter, default);
        }
        catch (SaleRuleRefusedException stale) when (stale.Rule == SaleRule.NoReceiptApproval)
        {
            // Refused at write time: the approval went stale between the decision and the
            // record. The reserved credit operation is abandoned.
            Abandon(prepared);
            // The preparation builds the stale-approval outcome from the original request and the
            // prepared state, reporting the drawer as it would have stood after the return.
            return preparation.StaleApproval(actor, request, prepared, prepared.DrawerAfter);
        }
        catch (ReturnKeyConflictException)
        {
            // A conflicting key replays the document already recorded under it.
            if (preparation.Replay(request.IdempotencyKey) is { } again)
            {
                Abandon(prepared);
                return new(ReturnVerdict.Recorded, again, default, default, default) { Replayed = true };
            }
            // When no document is found under the conflicting key, the conflict is rethrown after
            // abandoning.
            Abandon(prepared);
            throw;
        }
        catch
        {
            // Every other failure, including cancellation, abandons and then rethrows.
            Abandon(prepared);
            throw;
        }
    }

    /// <summary>
    /// Does nothing when preparation reserved no credit operation. Otherwise the abandonment is
    /// stamped with the clock's effective time.
    /// </summary>
    private void Abandon(NoReceiptPrepared prepared)
    {
        if (prepared.CreditOperation is not null)
            journal!.Abandon(prepared.CreditOperation, clock.Effective);
    }
}
