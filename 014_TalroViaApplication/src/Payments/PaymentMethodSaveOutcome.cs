/*
 * Pairs the verdict of saving a payment method with that method's identifier.
 */
namespace TalroVia.Application.Payments;

public readonly record struct PaymentMethodSaveOutcome(PaymentMethodSaveVerdict Verdict, Guid MethodUid);
