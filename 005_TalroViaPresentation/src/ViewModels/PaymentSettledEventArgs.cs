using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Raised once a payment settles the sale: the outcome of the sale's
/// confirmation and the change due.
/// </summary>
public sealed class PaymentSettledEventArgs(
    SaleConfirmationOutcome outcome,
    Money changeDue) : EventArgs
{
    /// <summary>
    /// Outcome is the result of confirming the sale whose payment just settled.
    /// </summary>
    public SaleConfirmationOutcome Outcome { get; } = outcome;

    public Money ChangeDue { get; } = changeDue;
}
