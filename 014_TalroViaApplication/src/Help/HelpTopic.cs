namespace TalroVia.Application.Help;

/// <summary>
/// Every topic of the offline help manual.
///
/// Numbered in the order the manual's contents list gives them. It is not
/// alphabetical and does not try to be.
/// </summary>
public enum HelpTopic
{
    /// <summary>
    /// None is zero, so a default value means no topic. The numbers follow the contents order, so
    /// existing values should not be renumbered.
    /// </summary>
    None = 0,
    GettingStarted = 1,
    Selling = 2,
    CustomersAndKhata = 3,
    Inventory = 4,
    Purchases = 5,
    CashAndRegisters = 6,
    Reports = 7,
    UsersAndPermissions = 8,
    Hardware = 9,
    BackupAndRestore = 10,
    TaxAndFbr = 11,
    Troubleshooting = 12
}
