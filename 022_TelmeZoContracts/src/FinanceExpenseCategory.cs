/*
 * Eleven expense categories numbered 0 to 10; Other is last, value 10.
 */
namespace TelmeZo.Contracts;

public enum FinanceExpenseCategory
{
    Rent,
    Payroll,
    Utilities,
    Inventory,
    Marketing,
    Travel,
    Software,
    TaxesFees,
    Equipment,
    ProfessionalServices,
    Other,
}
