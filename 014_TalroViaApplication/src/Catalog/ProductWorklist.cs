/*
 * Seven product worklists numbered from zero; All is the default value.
 */
namespace TalroVia.Application.Catalog;

public enum ProductWorklist
{
    All = 0,
    Incomplete = 1,
    NoBarcode = 2,
    NoCategory = 3,
    NotSold = 4,
    Archived = 5,
    NeverStocked = 6,
}
