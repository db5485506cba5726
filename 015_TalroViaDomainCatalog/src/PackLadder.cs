namespace TalroVia.Domain.Catalog;

/// <summary>
/// The strip and carton ladder arithmetic:
/// one unit holds a whole count of another (a strip of 10 pieces, a carton of 12
/// boxes), and the level's factor is exactly that count times the factor of the
/// unit it is composed from.
/// </summary>
public static class PackLadder
{
    /// <summary>The strip unit's seeded code (ENG-CAT-UNITS).</summary>
    public const string StripUnitCode = "strip";

    /// <summary>The box unit's seeded code.</summary>
    public const string BoxUnitCode = "box";

    /// <summary>The carton unit's seeded code.</summary>
    public const string CartonUnitCode = "carton";

    /// <summary>
    /// A composed level's factor: <paramref name="count"/> of a unit that itself holds
    /// <paramref name="perUnitFactor"/> of the product's base unit (a strip of 10 pieces
    /// where a piece is 1 is a factor of 10).
    /// </summary>
    /// <returns>False when the count is out of range or the composed factor breaks
    /// the bound.</returns>
    public static bool TryComposeFactor(long count, long perUnitFactor, out long factor)
    {
        factor = 0;
        // Capping the count at MaximumFactor first keeps the checked product small enough that
        // IsValidFactor gives the real answer.
        if (count is < 1 or > PackLevel.MaximumFactor)
            return false;
        if (perUnitFactor < 1)
            return false;
        long composed;
        try
        {
            // checked turns an i64 wraparound into an exception, so a huge product is refused
            // instead of becoming a small or negative factor.
            composed = checked(count * perUnitFactor);
        }
        catch (OverflowException)
        {
            return false;
        }
        // Even a count that passes still has to give a factor from 2 to 1,000,000: a count of 1
        // over a unit of 1 is refused here.
        if (!PackLevel.IsValidFactor(composed))
            return false;

        factor = composed;
        return true;
    }

    /// <summary>
    /// The count a stored level factor means of the unit it is composed from (a
    /// factor of 100 over a unit of 10 is a count of 10), or false when the factor
    /// does not divide evenly or either value is below one.
    /// </summary>
    public static bool TryCountOf(long factor, long perUnitFactor, out long count)
    {
        count = 0;
        if (factor < 1 || perUnitFactor < 1)
            return false;
        // A factor that is not an exact multiple (105 over 10) names no whole count, so it is
        // refused rather than rounded down.
        if (factor % perUnitFactor != 0)
            return false;
        count = factor / perUnitFactor;
        return count >= 1;
    }

    /// <summary>The strip unit, by its seeded code.</summary>
    public static bool IsStrip(string unitCode)
        => StringComparer.OrdinalIgnoreCase.Equals(unitCode, StripUnitCode);

    /// <summary>The box unit, by its seeded code.</summary>
    public static bool IsBox(string unitCode)
        => StringComparer.OrdinalIgnoreCase.Equals(unitCode, BoxUnitCode);

    /// <summary>The carton unit, by its seeded code.</summary>
    public static bool IsCarton(string unitCode)
        => StringComparer.OrdinalIgnoreCase.Equals(unitCode, CartonUnitCode);

    /// <summary>
    /// Whether the ladder's own strip and carton ratios would be broken: true when
    /// both a strip and a carton exist on one product.
    /// </summary>
    public static bool BreaksLadder(bool hasStrip, bool hasCarton)
        => hasStrip && hasCarton;
}
