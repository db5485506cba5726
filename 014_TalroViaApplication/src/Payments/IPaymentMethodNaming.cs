/*
 * Gives the display name for a payment method.
 */
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

public interface IPaymentMethodNaming
{
    string NameOf(PaymentMethod method);
}
