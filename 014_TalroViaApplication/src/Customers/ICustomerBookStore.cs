/*
 * Reads customer book pages, optionally with balances, and the book's totals.
 */
namespace TalroVia.Application.Customers;

public interface ICustomerBookStore
{
    CustomerBookPage Read(CustomerBookSearch search, bool withBalances);

    CustomerBookTotals Totals();
}
