/*
 * Gives each setup checklist row a fixed number; 2 is skipped, so Printer is 3 and the values are
 * not positions. BackupLocation at 24 sits apart from Backup at 9.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum SetupChecklistRow
{
    Products = 1,
    Printer = 3,
    PaymentMethods = 4,
    Staff = 5,
    Returns = 6,
    StaffPermissions = 7,
    Approvals = 8,
    Backup = 9,
    TaxNumbers = 10,
    PointOfSaleRules = 11,
    CreditSales = 12,
    OpeningBalances = 13,
    DayStart = 14,
    ReceiptDesign = 15,
    Numbering = 16,
    LowStock = 17,
    Alerts = 18,
    Devices = 19,
    SecondComputer = 20,
    PriceLists = 21,
    CustomerGroups = 22,
    AttendanceAndPay = 23,
    BackupLocation = 24,
}
