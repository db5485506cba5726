/*
 * Customer book filters by balance direction; All is the zero default.
 */
namespace TalroVia.Application.Customers;

public enum CustomerBookFilter
{
    All = 0,
    OweYou = 1,
    YouOwe = 2,
}
