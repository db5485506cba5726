/*
 * Three kinds of khata discrepancy, numbered from one; zero names none.
 */
namespace TalroVia.Application.Customers;

public enum KhataDiscrepancy
{
    DebtNotPosted = 1,
    DocumentMissing = 2,
    AmountDisagrees = 3,
}
