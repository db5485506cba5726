/*
 * Where drilling into orders leads: sales history or returns.
 */
namespace TalroVia.Presentation.ViewModels;

public enum OrdersDrillTarget
{
    SalesHistory = 0,
    Returns = 1,
}
