/*
 * Outcomes of setting a customer's credit terms, numbered one to six.
 */
namespace TalroVia.Application.Customers;

public enum CreditTermsVerdict
{
    Applied = 1,
    UnknownCustomer = 2,
    LimitNegative = 3,
    PeriodNegative = 4,
    NoChange = 5,
    WalkInTakesNoCredit = 6,
}
