using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>What the owner is asking the till to move: a requester-supplied key, the funding account, the
/// direction, the money amount, an optional day and a note naming where it is going or coming from.</summary>
public readonly record struct FundAccount(Guid RequestKey, Guid AccountUid, AccountFundingDirection Direction, Money Amount, DateOnly? Day, string Note);

/// <summary>The outcome of a funding attempt: what was decided, the funding uid the attempt is known under,
/// the available figure observed, the figure once the movement is counted, and whether the instruction had
/// already been in the books.</summary>
public readonly record struct AccountFundingOutcome(
    AccountFundingVerdict Verdict,
    Guid FundingUid,
    Money Available,
    Money BalanceAfter,
    bool Replayed = false);

/// <summary>
/// The ledger journal each owner movement posts. Putting money into the account debits the named till or
/// bank account and credits Owner Capital; taking money out debits Owner Drawings and credits that account.
/// </summary>
public static class AccountFundingPostings
{
    /// <summary>Money into the shop: the named account is debited and Owner Capital is credited with the
    /// same figure.</summary>
    public static LedgerJournal PutIn(LedgerAccountRef account, Money amount, string note)
    {
        // Both lines share one zero in the amount's currency and the same note, so the named
        // account and Owner Capital carry the same text.
        var zero = Money.Zero(amount.Currency);
        return new LedgerJournal([
            new LedgerPosting(account.Code, amount, zero, note, account.Uid),
            new LedgerPosting(3000, zero, amount, note, null)
        ]).Assert("owner capital");
    }

    /// <summary>Money out of the shop: Owner Drawings is debited, and the named account is credited with the
    /// money that left it.</summary>
    public static LedgerJournal TakeOut(LedgerAccountRef account, Money amount, string note)
    {
        // This is the mirror of PutIn: Owner Drawings takes the debit, and the named account takes
        // the credit with its uid. Assert checks that the two sides balance under the label "owner
        // drawings".
        var zero = Money.Zero(amount.Currency);
        return new LedgerJournal([
            new LedgerPosting(3100, amount, zero, note, null),
            new LedgerPosting(account.Code, zero, amount, note, account.Uid)
        ]).Assert("owner drawings");
    }
}
