/*
 * Enumerations for customer status, party kind and ledger entry type.
 */
namespace TalroVia.Domain.Customers;

public enum CustomerStatus
{
    Active = 1,
    Archived = 2
}

public enum PartyKind
{
    /// <summary>
    /// Unlike the other enums here, this one starts at zero, so a default value reads as Customer.
    /// </summary>
    Customer = 0,
    Supplier = 1
}

public enum LedgerEntryType
{
    OpeningBalance = 1,
    CreditSale = 2,
    PaymentReceived = 3,
    Return = 4,
    Refund = 5,
    CreditNote = 6,
    DebitNote = 7,
    LateDiscount = 8,
    WriteOff = 9,
    ManualAdjustment = 10
}
