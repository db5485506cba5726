using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>What one run of the card-settlement process did.</summary>
public readonly record struct CardSettlementRun(int Prepared, int Posted, int Waiting);

/// <summary>The daily card-settlement process.
///   <para>A card collects for the bank with a lag, so reconciling the two means watching owed money
///   arrive late. Every business day the process walks each active card account that is not settled
///   manually, prepares a batch for every day whose due date has arrived, and — for the gateway mode —
///   lands it on the bank straight away. Any other mode stops the batch at Waiting, to be vouched
///   through on the settlement list.</para>
///   <para>One run settles every due day in date order, so a machine off for a day catches up the next
///   morning. Sequential only on one connection.</para></summary>
public sealed class CardSettlementRunner
{
    private readonly IFinancialAccountStore accounts;
    private readonly ICardSettlementStore settlements;
    private readonly CardSettlementPoster poster;
    private readonly IIdGenerator ids;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branchUid;
    private readonly Guid systemActorUid;
    private readonly Currency currency;

    public CardSettlementRunner(
        IFinancialAccountStore accounts,
        ICardSettlementStore settlements,
        CardSettlementPoster poster,
        IIdGenerator ids,
        Func<DateOnly> businessDay,
        Guid branchUid,
        Guid systemActorUid,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(settlements);
        ArgumentNullException.ThrowIfNull(poster);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.accounts = accounts;
        this.settlements = settlements;
        this.poster = poster;
        this.ids = ids;
        this.businessDay = businessDay;
        this.branchUid = branchUid;
        this.systemActorUid = systemActorUid;
        this.currency = currency;
    }

    public async Task<CardSettlementRun> RunAsync(CancellationToken cancellationToken)
    {
        // The business day is read once so every card in this run works against the same date,
        // even if the run crosses midnight.
        var today = businessDay();
        var every = accounts.ListOf(branchUid, includeArchived: false);
        var prepared = 0;
        var posted = 0;

        foreach (var card in every.Where(each => each is { Kind: AccountKind.CreditCard, IsActive: true }))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Manual cards are vouched one at a time; every other mode prepares its due batches here.
            if (card.SettleMode == CardSettleMode.Manual)
            {
                continue;
            }

            // A card with no target bank, or whose target is not an active deposit account in this
            // same branch list, is skipped silently and stays unprepared until that is corrected.
            if (card.SettlesIntoUid is not { } bankUid || every.FirstOrDefault(each => each.Uid == bankUid)
                    is not { Kind: AccountKind.Deposit, IsActive: true } bank)
            {
                continue;
            }

            // Batches are prepared even for non-gateway modes; only posting below is gateway-only,
            // so those batches wait at Waiting.
            prepared += Prepare(card, bank, today);

            if (card.SettleMode != CardSettleMode.AutomaticGateway)
            {
                continue;
            }

            // Every waiting batch of this card is tried, including ones from earlier runs that
            // were refused, so a card short of funds is retried each run.
            foreach (var waiting in settlements.Waiting().Where(each => each.CardAccountUid == card.Uid))
            {
                var outcome = await poster
                    .PostAsync(waiting.Uid, received: null, systemActorUid, cancellationToken)
                    .ConfigureAwait(false);
                if (outcome.Verdict == CardSettlementVerdict.Applied)
                {
                    posted++;
                }
            }
        }

        // The count covers all waiting settlements in the store, not only those this run touched.
        return new CardSettlementRun(prepared, posted, settlements.Waiting().Count);
    }

    /// <summary>Groups the card's unsettled sale legs by day, in date order, and stops at the first day
    ///   not yet due; a day whose legs net to nothing or less carries into the next day's batch.</summary>
    private int Prepare(FinancialAccount card, FinancialAccount bank, DateOnly today)
    {
        var legs = settlements.UnsettledLegs(card, today);
        var pending = new List<UnsettledLeg>();
        var created = 0;

        foreach (var group in legs.GroupBy(leg => leg.BusinessDay).OrderBy(group => group.Key))
        {
            // Days are walked oldest first, so once one day is not yet due no later day can be
            // either.
            var due = CardSettlementRules.DueDay(group.Key, card.SettleAfterDays);
            if (due > today)
            {
                break;
            }

            var bundle = new List<UnsettledLeg>();
            bundle.AddRange(pending);
            bundle.AddRange(group);

            var netScaled = bundle.Sum(leg => leg.NetScaled);
            // A zero or negative bundle is carried forward whole, so its legs join the next due
            // day's batch; if no later day is due they stay unsettled and are picked up again next
            // run.
            if (netScaled <= 0)
            {
                // Nothing vouchable yet — every charge was refunded. Keep combining until one is real.
                pending = bundle;
                continue;
            }

            var net = Money.FromScaledUnits(netScaled, currency);
            var fee = CardSettlementRules.FeeOf(net, card.CardFeeHundredths);
            // Create may report false, in which case nothing is counted but the pending legs are
            // still cleared.
            if (settlements.Create(new CardSettlementWrite(
                    ids.NewId(),
                    card,
                    bank,
                    group.Key,
                    due,
                    net,
                    fee,
                    card.CardFeeHundredths,
                    bundle.Select(leg => leg.LedgerUid).ToList(),
                    systemActorUid)))
            {
                created++;
            }

            pending = [];
        }

        return created;
    }
}
