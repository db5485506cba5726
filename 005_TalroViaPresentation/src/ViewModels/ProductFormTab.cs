namespace TalroVia.Presentation.ViewModels;

/// <summary>The tabs of the product form, in the order they are shown.</summary>
public enum ProductFormTab
{
    /// <summary>
    /// The values follow display order, so inserting a tab shifts every later index.
    /// </summary>
    General = 0,
    Pricing = 1,
    Variants = 2,
    StockAndTracking = 3,
    Suppliers = 4,
    Warranty = 5,
    History = 6
}
