namespace TalroVia.Application.Sales;

/// <summary>How one free-line attempt ended, for the cue the screen plays.</summary>
public enum OtherItemVerdict
{
    /// <summary>
    /// Only Added put a line on the sale; every other verdict left the cart as it was.
    /// </summary>
    Added = 1,
    PermissionRefused = 2,
    NotOffered = 3,
    NameNotAccepted = 4,
    PriceNotPositive = 5,
    QuantityNotAccepted = 6,
    ProductNotCreated = 7,
    CartDeclined = 8,
    Failed = 9,
}
