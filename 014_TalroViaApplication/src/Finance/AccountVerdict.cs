/*
 * Eighteen outcomes of account changes, numbered one to eighteen with no zero member, so a default
 * value matches no outcome and stays distinguishable.
 */
namespace TalroVia.Application.Finance;

public enum AccountVerdict
{
    Applied = 1,
    NameRequired = 2,
    NameTaken = 3,
    UnknownAccount = 4,
    AccountArchived = 5,
    KindLocked = 6,
    SettlesIntoRequired = 7,
    SettlesIntoNotBank = 8,
    CashInHandLocked = 9,
    OpeningBalanceNegative = 10,
    OpeningBalanceOnlyWhenAdding = 11,
    OpeningDateRequired = 12,
    LastSelectableMethod = 13,
    HasBalance = 14,
    SettlementTarget = 15,
    NoCounterMethod = 16,
    CardFeeInvalid = 17,
    SettleDelayInvalid = 18,
}
