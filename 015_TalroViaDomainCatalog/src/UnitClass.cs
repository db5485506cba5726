namespace TalroVia.Domain.Catalog;

/// <summary>How a unit of sale is counted.</summary>
public enum UnitClass
{
    /// <summary>
    /// Starts at 1, so zero is not a unit class.
    /// </summary>
    Countable = 1,
    Measurable,
    TimeBased,
}
