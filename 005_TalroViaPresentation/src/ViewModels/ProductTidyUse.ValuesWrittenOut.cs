/*
 * Combinable bit flags for a product's uses; History|OnPriceList is 5.
 */
namespace TalroVia.Presentation.ViewModels;

using System;

[Flags]
public enum ProductTidyUse
{
    None = 0,
    History = 1,
    Edited = 2,
    OnPriceList = 4,
    InPromotion = 8,
}
