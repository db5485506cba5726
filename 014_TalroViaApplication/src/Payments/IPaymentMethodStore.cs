/*
 * Lists payment methods, finds one by identifier, and saves one.
 */
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

public interface IPaymentMethodStore
{
    IReadOnlyList<PaymentMethod> List();

    PaymentMethod Find(Guid uid);

    void Save(PaymentMethod method);
}
