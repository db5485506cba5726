/*
 * Names whether opening payment succeeded, or which of three refusals applied.
 */
namespace TalroVia.Application.Payments;

public enum PaymentOpenOutcome
{
    Opened = 1,
    RefusedRegisterSessionRequired = 2,
    RefusedNoSelectableMethod = 3,
    RefusedTotalsUnbalanced = 4,
}
