using System.Globalization;
using TalroVia.Core.Monetary;

namespace TalroVia.Core.Documents;

/// <summary>
/// A document whose parts do not add up to its total.
/// </summary>
/// <remarks>
/// This is the refuse-don't-force stop. It is thrown rather than returned, because nothing can
/// rescue a document that an automated adjustment has "balanced" — and that adjustment is exactly the
/// defect this identity exists to make impossible. "Is the document valid" and "should finalisation
/// create a nameable defect" are different questions answered in different places: this type is for
/// the second one, and for a caller that holds a value that has not been checked.
/// </remarks>
public sealed class DocumentIdentityException : InvalidOperationException
{
    /// <summary>
    /// Builds the exception.
    /// </summary>
    /// <param name="discrepancy">The grand total less the sum of the named parts.</param>
    /// <param name="statedTotal">The total the document states.</param>
    /// <param name="computedTotal">The sum of the named parts.</param>
    public DocumentIdentityException(Money discrepancy, Money statedTotal, Money computedTotal)
        : base(string.Create(CultureInfo.InvariantCulture,
            $"The document does not satisfy X-INT-09: its parts total {computedTotal} but it states {statedTotal}, " +
            $"a discrepancy of {discrepancy}. Finalisation is blocked; nothing is adjusted to make the sum work."))
    {
        // Kept as properties as well as in the message, so a handler can act on the three amounts
        // without parsing text. The message itself is formatted with the invariant culture, so it
        // reads the same whatever the machine's locale.
        Discrepancy = discrepancy;
        StatedTotal = statedTotal;
        ComputedTotal = computedTotal;
    }

    /// <summary>The grand total less the sum of the named parts. They are equal for a valid document.</summary>
    public Money Discrepancy { get; }

    /// <summary>The total the document states.</summary>
    public Money StatedTotal { get; }

    /// <summary>The sum of the named parts.</summary>
    public Money ComputedTotal { get; }
}
