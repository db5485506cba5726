/*
 * Three expense states; Pending is value 0 and therefore the default.
 */
namespace TelmeZo.Contracts;

public enum FinanceExpenseStatus
{
    Pending,
    Paid,
    Void,
}
