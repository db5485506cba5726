/*
 * Holds the Money view's resource keys as static readonly fields, each built once from a dotted
 * "money." id. Menu entries sit under "money.menu." and pieces reused across Money screens sit
 * under "money.shared.": an account picker, an up/down change figure and a movements table.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the Money view: the Statement, the Money accounts listing, the shared account
/// picker, the shared change figure and the shared account-movements table. A
/// view key sits with the subject it belongs to, so Money's live apart from
/// the catalogue's and register's.
/// </summary>
public static class MoneyStringKeys
{
    /// <summary>
    /// The six Menu* keys name the view's sections: accounts, expenses, transfers, owed, statements
    /// and store credits.
    /// </summary>
    public static readonly ResourceKey MenuAccounts = ResourceKey.For("money.menu.accounts");

    public static readonly ResourceKey MenuExpenses = ResourceKey.For("money.menu.expenses");
    public static readonly ResourceKey MenuTransfers = ResourceKey.For("money.menu.transfers");

    public static readonly ResourceKey MenuOwed = ResourceKey.For("money.menu.owed");

    public static readonly ResourceKey MenuStatements = ResourceKey.For("money.menu.statements");

    public static readonly ResourceKey MenuStoreCredits = ResourceKey.For("money.menu.store_credits");

    /// <summary>
    /// The SharedAccount* keys give the picker its placeholder, its no-results text, its clear
    /// action and its name.
    /// </summary>
    public static readonly ResourceKey SharedAccountPlaceholder = ResourceKey.For("money.shared.account.placeholder");

    public static readonly ResourceKey SharedAccountNoResults = ResourceKey.For("money.shared.account.no_results");

    public static readonly ResourceKey SharedAccountClear = ResourceKey.For("money.shared.account.clear");
    public static readonly ResourceKey SharedAccountName = ResourceKey.For("money.shared.account.name");

    /// <summary>
    /// SharedChangeUp and SharedChangeDown are separate keys, so a change is worded by its
    /// direction rather than shown with a sign.
    /// </summary>
    public static readonly ResourceKey SharedChangeUp = ResourceKey.For("money.shared.change.up");

    public static readonly ResourceKey SharedChangeDown = ResourceKey.For("money.shared.change.down");

    /// <summary>
    /// The SharedMovements* keys head the movements table's columns (when, what, document, by, in,
    /// out, balance) and give the text for reversal, voided and empty-table states.
    /// </summary>
    public static readonly ResourceKey SharedMovementsWhen = ResourceKey.For("money.shared.movements.when");

    public static readonly ResourceKey SharedMovementsWhat = ResourceKey.For("money.shared.movements.what");

    public static readonly ResourceKey SharedMovementsDocument = ResourceKey.For("money.shared.movements.document");

    public static readonly ResourceKey SharedMovementsBy = ResourceKey.For("money.shared.movements.by");

    public static readonly ResourceKey SharedMovementsIn = ResourceKey.For("money.shared.movements.in");

    public static readonly ResourceKey SharedMovementsOut = ResourceKey.For("money.shared.movements.out");

    public static readonly ResourceKey SharedMovementsBalance = ResourceKey.For("money.shared.movements.balance");

    public static readonly ResourceKey SharedMovementsReversal = ResourceKey.For("money.shared.movements.reversal");

    public static readonly ResourceKey SharedMovementsVoided = ResourceKey.For("money.shared.movements.voided");

    public static readonly ResourceKey SharedMovementsEmpty = ResourceKey.For("money.shared.movements.empty");
}
