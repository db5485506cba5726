/*
 * Five document kinds with fixed integer values zero through four.
 */
namespace TalroVia.Application.Catalog;

public enum LibraryDocument
{
    Receipt = 0,
    Purchase = 1,
    Order = 2,
    Adjustment = 3,
    Devices = 4,
}
