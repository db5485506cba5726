/*
 * An InvalidOperationException for cart arithmetic that yields a figure that must not stand,
 * tagged with a CartCalculationFault so callers can tell cases apart without parsing the message.
 */
using System;

namespace TalroVia.Domain.Sales;

/// <summary>
/// Raised when the cart's arithmetic produces a figure that must not stand.
/// </summary>
public sealed class CartCalculationException : InvalidOperationException
{
    /// <summary>
    /// Constructors without a fault argument leave this at NegativeTotal; only the two fault-taking
    /// constructors change it.
    /// </summary>
    public CartCalculationFault Fault { get; } = CartCalculationFault.NegativeTotal;

    public CartCalculationException(string message)
        : base(message)
    {
    }

    public CartCalculationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public CartCalculationException()
        : base("The cart's arithmetic produced a figure POS-095 forbids.")
    {
    }

    public CartCalculationException(CartCalculationFault fault, string message)
        : base(message)
    {
        Fault = fault;
    }

    public CartCalculationException(CartCalculationFault fault, string message, Exception innerException)
        : base(message, innerException)
    {
        Fault = fault;
    }
}
