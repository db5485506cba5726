/*
 * Names why a payment method is unavailable; NoCustomer is zero and so the default.
 */
namespace TalroVia.Application.Payments;

public enum MethodUnavailableReason
{
    NoCustomer = 0,
    NoStoreCredit = 1,
}
