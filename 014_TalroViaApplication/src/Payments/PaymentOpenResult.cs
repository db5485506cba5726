/*
 * Reports how opening a payment dialog ended; every refusal carries a null session.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Payments;

/// <summary>
/// Discrepancy holds the totals' imbalance when they are unbalanced, and zero in their currency
/// otherwise.
/// </summary>
public readonly record struct PaymentOpenResult(PaymentOpenOutcome Outcome, PaymentSession? Session, Money Discrepancy);
