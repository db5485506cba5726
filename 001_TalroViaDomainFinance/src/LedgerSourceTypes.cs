namespace TalroVia.Domain.Finance;

/// <summary>
/// The ledger source types of the domain's own postings, each a kind of its own so its entry can be enumerated and reversed apart from any operation's.
/// </summary>
public static class LedgerSourceTypes
{
    /// <summary>
    /// These start at 90 and run without gaps; a new kind takes the next free number so no entry is
    /// mistaken for another's.
    /// </summary>
    public const int AccountOpening = 90;
    public const int Transfer = 91;
    public const int TransferVoid = 92;
    public const int ExpenseVoid = 93;
    public const int LoanRepayment = 94;

    /// <summary>A write-off of a staff advance or loan balance.</summary>
    public const int StaffWriteOff = 95;

    /// <summary>A staff member's opening advance or loan outstanding.</summary>
    public const int StaffOpeningBalances = 96;

    /// <summary>A payslip's void, undoing its entry.</summary>
    public const int PayslipVoid = 97;

    /// <summary>A store credit's revocation, undoing its entry.</summary>
    public const int StoreCreditRevoked = 98;

    /// <summary>
    /// Each value must stay unique, since reversals find entries by it.
    /// </summary>
    public const int PurgeOpening = 99;
    public const int ReturnVoid = 100;
    public const int OwnerCapital = 101;
    public const int OwnerDrawings = 102;
}
