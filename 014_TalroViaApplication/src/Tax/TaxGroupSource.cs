/*
 * Names where a tax group was resolved from. The values are not in declaration order: Customer
 * through Branch take 5 to 7.
 */
namespace TalroVia.Application.Tax;

public enum TaxGroupSource
{
    None = 0,
    Product = 1,
    Category = 2,
    Customer = 5,
    CustomerGroup = 6,
    Branch = 7,
    BusinessDefault = 3,
    Unresolvable = 4
}
