using System.Globalization;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// Records a float top-up, a bank deposit, or the reversal of either, and appends the audit entry.
/// </summary>
/// <param name="drawer">Resolves the drawer's balance for a session.</param>
/// <param name="openSession">
/// Names the cashier's current session — the drawer a movement is stamped to. Empty while nobody
/// has opened the drawer.
/// </param>
/// <param name="ids">
/// Generates the movement's id and the ids of its ledger entries. Injected so a fake can hand back
/// ids a test asserts on.
/// </param>
/// <param name="clock">Stamps the movement's effective time.</param>
/// <param name="branchUid">
/// The branch store this register works in. Stamped by construction rather than by the caller.
/// </param>
/// <param name="registerUid">The register, re-read on every movement.</param>
/// <param name="configuredReasons">
/// The configured reasons for a direction, used to pick the ledger account a movement posts to.
/// </param>
/// <param name="businessDay">The business day a posted movement is attributed to.</param>
/// <param name="moneyAccountOf">
/// Resolves the till or bank account a cash movement's ledger leg posts to. Required whenever
/// movements are posted to the ledger.
/// </param>
internal sealed class CashMovementRecorder(
    ICashMovementStore movements,
    Func<Guid, Money> drawer,
    Func<Guid> openSession,
    IIdGenerator ids,
    IClock clock,
    Guid branchUid,
    Func<Guid?> registerUid,
    Currency currency,
    Func<CashDirection, string>? configuredReasons = null,
    Func<DateOnly>? businessDay = null,
    Func<int, Guid?>? moneyAccountOf = null)
{
    internal Currency Currency { get; } = currency;

    /// <returns>
    /// The movement's id and resulting drawer balance when it was recorded, or why it was not.
    /// </returns>
    internal async Task<CashMovementOutcome> RecordAsync(
        UserActor actor,
        NewCashMovement request,
        Func<UserActor, AuditAction, AuditEntityType, Guid, AuditValue, AuditValue, CancellationToken, Task> audit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The session is read before any check so every refusal can still report the drawer's
        // balance as both before and after.
        var session = openSession();
        var before = drawer(session);
        // Zero and negative amounts are refused; direction, not sign, decides whether cash goes in
        // or out.
        if (request.Amount.ScaledUnits <= 0)
        {
            return new CashMovementOutcome(CashMovementVerdict.AmountRequired, Guid.Empty, before, before);
        }
        // A reason of only whitespace counts as missing, matching the trimmed reason that is
        // stored.
        if (request.Reason.Trim().Length == 0)
        {
            return new CashMovementOutcome(CashMovementVerdict.ReasonRequired, Guid.Empty, before, before);
        }
        // A drawer nobody has opened has no total to change — and recording one anyway would be
        // unattributable, since there is no session to carry it.
        if (session == Guid.Empty)
        {
            return new CashMovementOutcome(CashMovementVerdict.NoOpenSession, Guid.Empty, before, before);
        }
        // Reversing a movement twice would put the drawer right back where the bad entry left it,
        // so a second reversal is refused rather than trusted not to happen.
        if (request.Reverses is { } reversed)
        {
            // Only the reversed movement's existence is checked here; its direction and amount are
            // not compared with the request.
            var original = movements.Find(reversed);
            if (original is null)
            {
                return new CashMovementOutcome(CashMovementVerdict.UnknownMovement, Guid.Empty, before, before);
            }
            // The search covers every session, so a reversal recorded in any later session is still
            // caught.
            var already = movements.Matching(CashMovementFilter.Everything(0))
                .Any(each => each.ReversesUid == reversed);
            if (already)
            {
                return new CashMovementOutcome(CashMovementVerdict.AlreadyReversed, Guid.Empty, before, before);
            }
        }
        // A withdrawal the drawer cannot cover would leave it negative.
        if (request.Direction == CashDirection.Withdrawal && request.Amount > before)
        {
            return new CashMovementOutcome(CashMovementVerdict.ExceedsDrawer, Guid.Empty, before, before);
        }

        // A register that cannot be resolved is stamped as an empty id rather than refusing the
        // movement, and so is a missing approver.
        var movement = new CashMovement(
            ids.NewId(), branchUid, registerUid() ?? Guid.Empty, session, request.Direction,
            request.Amount, request.Reason.Trim(), request.Note?.Trim() ?? string.Empty, actor.UserUid,
            request.ApprovedBy ?? Guid.Empty, request.Reverses, clock.Effective);

        // The ledger posting is appended together with the movement, attributed to the current
        // business day.
        if (configuredReasons is not null && businessDay is not null)
        {
            // The resolver is only demanded when the ledger posting is configured, so a recorder
            // built without one fails here, on its first movement, not at construction.
            var resolveAccount = moneyAccountOf ?? throw new InvalidOperationException(
                "A cash movement posts to the ledger, and every leg to a money account must name "
                + "its account (ADR-0138 D5). Compose the recorder with the resolver of a code's "
                + "default account.");
            // The configured reason list and the movement's own reason together pick the
            // offsetting account code.
            var balance = CashPostings.AccountFor(configuredReasons(movement.Direction), movement.Reason);
            // A missing cash-in-hand account means an unseeded or damaged database. Fail closed
            // rather than appending a half-posted movement.
            var cashInHand = resolveAccount(1000) ?? throw new InvalidOperationException(
                "Cash in hand has no account on this datastore, so a cash movement cannot be "
                + "posted (ADR-0138 D3). The seeder creates it before anything can be sold.");
            // Both ledger legs are appended in the same call as the movement, with two fresh entry
            // ids, so no movement exists without its posting.
            movements.Append(
                movement,
                CashPostings.Movement(
                    movement.Direction,
                    movement.Amount,
                    new LedgerAccountRef(1000, cashInHand),
                    new LedgerAccountRef(
                        balance, MoneyAccountCodes.IsMoneyAccountCode(balance)
                            ? resolveAccount(balance) : null)),
                [ids.NewId(), ids.NewId()],
                businessDay());
        }
        else
        {
            movements.Append(movement);
        }
        // The balance after is computed from the movement's effect rather than re-read from the
        // drawer.
        var after = before + movement.Effect;

        // Every movement is audited, whoever stamped it.
        await audit(
            actor,
            movement.Direction == CashDirection.Deposit
                ? AuditAction.CashIn
                : AuditAction.CashOut,
            AuditEntityType.CashMovement,
            movement.Uid,
            AuditValue.FromText(before.ScaledUnits.ToString(CultureInfo.InvariantCulture)),
            AuditValue.FromText(string.Create(
                CultureInfo.InvariantCulture,
                $"{movement.Direction} {movement.Amount.ScaledUnits} - {request.Reason.Trim()} -> {after.ScaledUnits}")),
            cancellationToken).ConfigureAwait(false);

        // The same balance is reported twice on success, just as the refusals repeat the balance
        // before.
        return new CashMovementOutcome(CashMovementVerdict.Recorded, movement.Uid, after, after);
    }
}
