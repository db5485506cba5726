namespace TalroVia.Domain.Finance;

/// <summary>
/// The chart codes finance postings resolve.
/// </summary>
public static class FinancePostingAccounts
{
    /// <summary>
    /// Codes here and in the sales postings must not collide; Card settlement's 1120 sits between
    /// Bank and Wallet, not in listing order.
    /// </summary>
    public const int Cash = 1000;
    public const int Bank = 1100;
    public const int Wallet = 1150;
    public const int CardSettlement = 1120;
    public const int OperatingExpense = 5000;

    /// <summary>Inventory.</summary>
    public const int Inventory = 1300;

    /// <summary>Trade suppliers, the balancing side of a receipt.</summary>
    public const int AccountsPayable = 2000;

    /// <summary>Cost of goods sold.</summary>
    public const int CostOfGoodsSold = 5100;

    /// <summary>Purchase price variance, distinct from cost of goods sold.</summary>
    public const int PurchasePriceVariance = 5200;

    /// <summary>Staff advances and staff loans, each its own account.</summary>
    public const int StaffAdvances = 1600;

    /// <summary>
    /// Kept apart from StaffAdvances so advances and loans balance separately.
    /// </summary>
    public const int StaffLoans = 1610;

    /// <summary>What is owed to staff.</summary>
    public const int OwedToStaff = 2400;

    /// <summary>
    /// Salaries and commission are separate expense codes, both after operating expense and the
    /// variance codes.
    /// </summary>
    public const int SalariesAndWages = 5600;
    public const int SalesCommission = 5700;
}
