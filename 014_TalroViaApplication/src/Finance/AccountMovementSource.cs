/*
 * Which kind of document moved money in an account; Other is zero, the default, and values run
 * explicitly to fifteen.
 */
namespace TalroVia.Application.Finance;

public enum AccountMovementSource
{
    Other = 0,
    Sale = 1,
    SaleVoid = 2,
    Return = 3,
    CustomerPayment = 4,
    SupplierPayment = 5,
    Expense = 6,
    CashMovement = 7,
    OpeningBalance = 8,
    Transfer = 9,
    StaffPayment = 10,
    StaffAdvance = 11,
    StaffLoan = 12,
    CustomerRefund = 13,
    OwnerCapital = 14,
    OwnerDrawings = 15,
}
