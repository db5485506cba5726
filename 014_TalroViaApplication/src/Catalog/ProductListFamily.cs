/*
 * Three product list family modes, with None at zero as the default.
 */
namespace TalroVia.Application.Catalog;

public enum ProductListFamily
{
    None = 0,
    Collapsed = 1,
    Expanded = 2,
}
