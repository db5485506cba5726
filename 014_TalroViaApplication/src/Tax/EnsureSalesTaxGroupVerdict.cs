/*
 * Reports whether ensuring a sales tax group found one, created one, rejected the input or was
 * unavailable.
 */
namespace TalroVia.Application.Tax;

public enum EnsureSalesTaxGroupVerdict
{
    Found = 1,
    Created = 2,
    Invalid = 3,
    Unavailable = 4
}
