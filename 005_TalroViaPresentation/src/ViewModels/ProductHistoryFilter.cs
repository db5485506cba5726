namespace TalroVia.Presentation.ViewModels;

/// <summary>Which entries the product form's history tab shows.</summary>
public enum ProductHistoryFilter
{
    /// <summary>
    /// All is zero, so a fresh history tab shows every entry.
    /// </summary>
    All = 0,
    Sales = 1,
    Purchases = 2,
    Returns = 3,
    Adjustments = 4,
    PriceAndCost = 5
}
