
namespace TalroVia.Application.Sales;

/// <summary>
/// Raised when a return reuses a client key bound to a different transaction
/// — the exact same key retries the same sale, but a key naming sale B
/// while recorded against sale A is a fresh return the caller mislabeled.
/// </summary>
public sealed class ReturnKeyConflictException : Exception
{
    /// <summary>
    /// The default message names the same X-DUP-01 code as the type.
    /// </summary>
    public ReturnKeyConflictException() : base(
        "A return with this client key was already written (X-DUP-01).")
    {
    }

    public ReturnKeyConflictException(string message) : base(message) { }

    public ReturnKeyConflictException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when a rule that held before the transaction no longer holds inside
/// it. Carries the rule so an adapter can turn it into one fact to
/// show rather than a bare refusal.
/// </summary>
public sealed class SaleRuleRefusedException : Exception
{
    /// <param name="rule">The rule that no longer held inside the transaction.</param>
    /// <param name="figureScaled">The figure that rule carried, read in place:
    /// absolute peso off for <c>ThresholdDiscount</c>/<c>BundlePrice</c>, the
    /// redeemed balance for <c>AccountRedemption</c>. Zero where no peso figure
    /// applies.</param>
    /// <param name="lineIndex">For a line rule, the index into the body's lines;
    /// -1 for a cart-level rule.</param>
    /// <param name="productName">The line's catalog name; empty where
    /// <paramref name="lineIndex"/> is -1.</param>
    public SaleRuleRefusedException(
        SaleRule rule,
        long figureScaled = 0,
        int lineIndex = -1,
        string productName = "") : base(FormattableString.Invariant(
            $"{rule} (X-INT-04): a rule held before the transaction no longer holds inside it."))
    {
        // Only this constructor sets the rule fields; the message-only constructors leave Rule at
        // its default, FigureScaled at zero, LineIndex at -1 and ProductName empty.
        Rule = rule;
        FigureScaled = figureScaled;
        LineIndex = lineIndex;
        ProductName = productName;
    }

    public SaleRuleRefusedException(string message) : base(message) { }

    public SaleRuleRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public SaleRule Rule { get; }
    /// <summary>
    /// Zero where the rule carries no peso figure.
    /// </summary>
    public long FigureScaled { get; }
    /// <summary>
    /// The initializer keeps -1 meaning a cart-level rule for instances made through the
    /// message-only constructors.
    /// </summary>
    public int LineIndex { get; } = -1;
    public string ProductName { get; } = string.Empty;

    /// <summary>
    /// Display text naming what the refusal was about; empty when none was
    /// given.
    /// </summary>
    public string Subject { get; init; } = string.Empty;
}
