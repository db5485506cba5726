/*
 * Eleven search highlight fields numbered from one; zero names no field.
 */
namespace TalroVia.Application.Catalog.Search;

public enum HighlightField
{
    Name = 1,
    Options = 2,
    Category = 3,
    Brand = 4,
    GenericName = 5,
    SaltComposition = 6,
    Tag = 7,
    Sku = 8,
    Barcode = 9,
    CloseMatch = 10,
    DeviceCode = 11,
}
