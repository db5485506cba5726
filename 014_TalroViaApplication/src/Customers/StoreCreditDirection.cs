/*
 * Kinds of store credit movement, numbered one to four; zero names none.
 */
namespace TalroVia.Application.Customers;

public enum StoreCreditDirection
{
    Issued = 1,
    Redeemed = 2,
    Revoked = 3,
    Changed = 4,
}
