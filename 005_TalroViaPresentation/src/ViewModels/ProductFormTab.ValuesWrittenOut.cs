/*
 * The seven product form tabs, numbered from zero in tab order.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductFormTab
{
    General = 0,
    Pricing = 1,
    Variants = 2,
    StockAndTracking = 3,
    Suppliers = 4,
    Warranty = 5,
    History = 6,
}
