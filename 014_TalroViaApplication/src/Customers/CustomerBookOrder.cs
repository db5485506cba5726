/*
 * Customer book orderings; Balance is zero, so it is the default.
 */
namespace TalroVia.Application.Customers;

public enum CustomerBookOrder
{
    Balance = 0,
    Name = 1,
}
