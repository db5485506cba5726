/*
 * Checks domain rules for tender, weighted-average stock valuation, stock counts, purchase-order
 * status and movement validation, each against hand-worked figures with no stored state.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Tests.Domain;

public sealed class DomainRuleTests
{
    private static Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);

    [Fact]
    public void Cash_over_tender_gives_change_and_a_no_change_method_refuses_it()
    {
        // Tendering 1000 on 730 due gives 270 change in cash. A bank card refuses the same
        // over-tender and cannot confirm, and tendering 500 leaves 230 due.
        TenderComputation cash = TenderComputation.Compute(Rs(730m), Rs(1000m),
            PaymentMethodBehaviour.ForClass(PaymentBehaviourClass.Cash), RoundOffPolicy.None);
        Assert.Equal((TenderVerdict.OverTender, Rs(270m)), (cash.Verdict, cash.ChangeGiven));
        Assert.True(cash.CanConfirm);

        TenderComputation card = TenderComputation.Compute(Rs(730m), Rs(1000m),
            PaymentMethodBehaviour.ForClass(PaymentBehaviourClass.BankCard), RoundOffPolicy.None);
        Assert.Equal(TenderVerdict.OverTenderRefused, card.Verdict);
        Assert.False(card.CanConfirm);

        TenderComputation part = TenderComputation.Compute(Rs(730m), Rs(500m),
            PaymentMethodBehaviour.ForClass(PaymentBehaviourClass.Cash), RoundOffPolicy.None);
        Assert.Equal((TenderVerdict.Underpaid, Rs(230m)), (part.Verdict, part.RemainingDue));
    }

    [Fact]
    public void Stock_issues_at_the_weighted_average_and_an_emptying_issue_takes_the_whole_value()
    {
        Unit each = Unit.CreateBase("EA", 0);
        Quantity Q(decimal n) => Quantity.FromDecimal(n, each);

        // Two units at 10 and one unit at 13 make 33, a weighted average of 11 per unit.
        StockValuation stock = StockValuation.Empty(each, Currency.Pkr)
            .Receive(Q(2), Rs(10m)).Result
            .Receive(Q(1), Rs(13m)).Result;
        Assert.Equal(Rs(33m), stock.TotalValue);

        // The issue's ValueDelta is negative, hence the negation before comparing.
        StockValuationChange one = stock.Issue(Q(1), null);
        Assert.Equal(Rs(11m), -one.ValueDelta);

        // Issuing the remaining two units takes the remaining 22, leaving the valuation at zero.
        StockValuationChange rest = one.Result.Issue(Q(2), null);
        Assert.True(rest.Result.TotalValue.IsZero);
    }

    [Fact]
    public void An_uncounted_line_a_count_takes_to_zero_also_takes_away_what_came_in_while_it_was_open()
    {
        Unit each = Unit.CreateBase("EA", 0);
        // With 2 received while the count was open, taking the line to zero applies -(10 + 2) =
        // -12; with false, nothing is applied.
        StockCountLine tea = new(Guid.NewGuid(), Guid.NewGuid(), "Tapal Danedar 190g", Quantity.FromDecimal(10m, each), null, null,
            DateTimeOffset.UnixEpoch, null);

        Assert.Equal(-12m, tea.AppliedDeltaFor(true, Quantity.FromDecimal(2m, each)).ToDecimal());
        Assert.True(tea.AppliedDeltaFor(false, Quantity.FromDecimal(2m, each)).IsZero);
    }

    [Fact]
    public void A_purchase_order_reads_received_only_when_every_line_is_covered()
    {
        // The pairs compare a line's two quantities: (10, 4) leaves the order PartReceived, while
        // (10, 12) counts as covered. With no lines, the status stays Sent.
        Assert.Equal(PurchaseOrderStatus.PartReceived, PurchaseOrderStatuses.AfterReceipts([(10, 4), (5, 5)]));
        Assert.Equal(PurchaseOrderStatus.Received, PurchaseOrderStatuses.AfterReceipts([(10, 12), (5, 5)]));
        Assert.Equal(PurchaseOrderStatus.Sent, PurchaseOrderStatuses.AfterReceipts([]));
    }

    [Fact]
    public void A_movement_whose_direction_contradicts_its_reason_is_refused_and_a_void_of_one_is_not()
    {
        Unit each = Unit.CreateBase("EA", 0);
        Quantity three = Quantity.FromDecimal(3m, each);

        // Damage with Increase is refused, but the same request is accepted once it carries
        // CorrectsUid.
        Assert.Throws<ArgumentException>(() => new StockMovementRequest(Guid.NewGuid(), Guid.NewGuid(), three,
            MovementDirection.Increase, MovementReason.Damage, StockSourceType.Adjustment, Guid.NewGuid()));

        StockMovementRequest undo = new(Guid.NewGuid(), Guid.NewGuid(), three, MovementDirection.Increase,
            MovementReason.Damage, StockSourceType.Adjustment, Guid.NewGuid(), CorrectsUid: Guid.NewGuid());
        Assert.Equal(MovementDirection.Increase, undo.Direction);
    }
}
