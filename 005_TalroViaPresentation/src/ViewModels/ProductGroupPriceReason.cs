namespace TalroVia.Presentation.ViewModels;

/// <summary>Why a product carries the price it does for a customer group.</summary>
public enum ProductGroupPriceReason
{
    /// <summary>
    /// Starts at one, so an unset zero gives no reason.
    /// </summary>
    Retail = 1,
    SetForGroup = 2,
    GroupPercentage = 3,
    HeldAtMinimum = 4
}
