/*
 * Seven outcomes of recording or voiding a customer payment, numbered from one.
 */
namespace TalroVia.Application.Customers;

public enum CustomerPaymentVerdict
{
    Recorded = 1,
    UnknownCustomer = 2,
    AmountRequired = 3,
    UnknownPayment = 4,
    ReasonRequired = 5,
    AlreadyVoided = 6,
    BackdatingNotPermitted = 7,
}
