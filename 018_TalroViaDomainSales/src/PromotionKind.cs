namespace TalroVia.Domain.Sales;

/// <summary>What a promotion takes off the lines it matches.</summary>
public enum PromotionKind
{
    /// <summary>A percentage of the line.</summary>
    Percentage = 1,

    /// <summary>A fixed amount.</summary>
    Amount = 2,
}
