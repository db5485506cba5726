/*
 * Names how a credit residual was put on account or why it was refused.
 */
namespace TalroVia.Application.Payments;

public enum CreditResidualVerdict
{
    OnAccount = 1,
    CustomerRequired = 2,
    NoCreditMethod = 3,
    NothingOutstanding = 4,
    ReferenceRequired = 5,
}
