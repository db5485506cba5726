using TalroVia.Core;

namespace TalroVia.Domain.Inventory;

/// <summary>How stock is valued.</summary>
public enum ValuationMethod
{
    /// <summary>
    /// One running unit cost per variant, blended on each incoming costed unit
    /// (<b>P0</b>).
    /// </summary>
    WeightedAverage = 1,

    /// <summary><c>FIFO</c> — <b>P1/Standard</b>.</summary>
    Fifo = 2,
}

/// <summary>
/// The stored identifier <c>inventory.valuation_method</c> travels as.
/// </summary>
/// <remarks>
/// <para>
/// <c>fifo</c> is representable, but until FIFO valuation ships a catalogue that says
/// <c>fifo</c> is <em>refused</em>: valuing a FIFO-managed catalogue by weighted average
/// would silently restate every sale's COGS, every margin report and the balance-sheet
/// inventory figure, without warning anyone.
/// </para>
/// <para>
/// So the token is read <em>strictly</em>: an unknown or unsupported value is reported,
/// never guessed at.
/// </para>
/// </remarks>
public static class ValuationMethods
{
    /// <summary>The stored <see cref="SlotKeys.Inventory.ValuationMethod"/> value.</summary>
    public const string WeightedAverageToken = "weighted_average";

    /// <summary>The <c>FIFO</c> value — representable, refused until FIFO valuation ships.</summary>
    public const string FifoToken = "fifo";

    /// <summary>
    /// Resolves a stored value. Everything else — including <c>fifo</c> on this build —
    /// is an error, because the caller cannot know which method the catalogue means.
    /// </summary>
    public static ValuationMethod Parse(string token)
    {
        ArgumentNullException.ThrowIfNull(token);

        // Tokens are matched exactly and case-sensitively, so "Weighted_Average" or a padded value
        // is refused as unknown.
        return token switch
        {
            WeightedAverageToken => ValuationMethod.WeightedAverage,
            FifoToken => throw new NotSupportedException(
                "inventory.valuation_method is set to 'fifo', and P0 implements weighted average only "
                + "(ADR-0003 §1, INV-VAL-003 is S/P1). Valuing FIFO stock by weighted average would silently "
                + "restate COGS, margin and the balance sheet, so this build refuses rather than guessing."),
            _ => throw new NotSupportedException(
                $"inventory.valuation_method is '{token}', which this build does not know. An unknown "
                + "identifier is reported and never guessed at (FEAT-CFG-001 §6.6) -- guessing here would "
                + "value the whole catalogue by a method nobody chose."),
        };
    }

    /// <summary>The stored form of a method.</summary>
    public static string ToToken(ValuationMethod method) => method switch
    {
        ValuationMethod.WeightedAverage => WeightedAverageToken,
        ValuationMethod.Fifo => FifoToken,
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Not a declared valuation method."),
    };
}
