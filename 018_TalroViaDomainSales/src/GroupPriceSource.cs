namespace TalroVia.Domain.Sales;

/// <summary>
/// Which rule a line's shelf price came from — recorded on the line so the bill can say why
/// the group changed the price, and so a price list edit later is not confused with it.
/// </summary>
public enum GroupPriceSource
{
    /// <summary>The line's own retail price.</summary>
    Retail,

    /// <summary>Re-priced to its product's group price.</summary>
    SetForGroup,

    /// <summary>Discounted by the group's percentage.</summary>
    GroupPercentage,

    /// <summary>The group would go below the cost the line was bought at, so the cost is the floor.</summary>
    HeldAtMinimum,
}
