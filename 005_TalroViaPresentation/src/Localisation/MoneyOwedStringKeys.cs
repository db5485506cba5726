/*
 * Holds the resource keys for the money-owed screens: a customers tab and a suppliers tab listing
 * what each side owes, sentence-style net summaries of the two totals, and the two panels that
 * record money received from a customer or paid to a supplier. Every field is a static readonly
 * key built once from a dotted "money.owed." id. The id's middle segment (tab, net, column, row,
 * total, panel, receive, pay) groups the keys by the part of the screen that uses them. Keys used
 * by both panels, such as Cancel and the note field, sit under "panel", so neither panel carries
 * its own copy.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the money-owed screens: the two debts a busy shop cannot see as one
/// answer today and the pay-in and pay-out a householder is
/// waiting for:
/// what people owe the shop, what the shop owes, how long each has been
/// waiting, and that somebody took money from — or gave money to — a
/// SPECIFIC person, so that the person reading it stops carrying the amount
/// about in their head.
/// </summary>
public static class MoneyOwedStringKeys
{
    /// <summary>
    /// A key is known by its quoted id, not by its field name. Renaming a field leaves its text
    /// untouched, while editing the id points the key at a different entry.
    /// </summary>
    public static readonly ResourceKey TabCustomers = ResourceKey.For("money.owed.tab.customers");
    public static readonly ResourceKey TabSuppliers = ResourceKey.For("money.owed.tab.suppliers");
    public static readonly ResourceKey TabsName = ResourceKey.For("money.owed.tabs.name");

    // What the shop's past selling means for the question that
    // still stands - what the shop owes. Sentences, not minus signs.
    public static readonly ResourceKey NetOwingMore = ResourceKey.For("money.owed.net.owing_more");
    /// <summary>
    /// The seven Net* keys split the net position into named cases: owing more, owed more, equal,
    /// only one side present, or one side with nothing. A caller picks one key for each case
    /// instead of printing a signed figure.
    /// </summary>
    public static readonly ResourceKey NetOwedMore = ResourceKey.For("money.owed.net.owed_more");
    public static readonly ResourceKey NetEqual = ResourceKey.For("money.owed.net.equal");
    public static readonly ResourceKey NetOnlyOwed = ResourceKey.For("money.owed.net.only_owed");
    public static readonly ResourceKey NetOnlyOwing = ResourceKey.For("money.owed.net.only_owing");
    public static readonly ResourceKey NetNobodyOwes = ResourceKey.For("money.owed.net.nobody_owes");
    /// <summary>
    /// ColumnCustomer starts on this line after NetOwesNobody; the column keys head both tables,
    /// with OwesYou and YouOwe as the amount columns.
    /// </summary>
    public static readonly ResourceKey NetOwesNobody = ResourceKey.For("money.owed.net.owes_nobody");    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("money.owed.column.customer");
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("money.owed.column.supplier");
    public static readonly ResourceKey ColumnOwesYou = ResourceKey.For("money.owed.column.owes_you");
    public static readonly ResourceKey ColumnYouOwe = ResourceKey.For("money.owed.column.you_owe");
    public static readonly ResourceKey ColumnLastMovement = ResourceKey.For("money.owed.column.last_movement");
    /// <summary>
    /// Receive and Pay carry "row" in their ids as per-row actions, and Terms is also a "row" key
    /// even though it sits after the totals.
    /// </summary>
    public static readonly ResourceKey Receive = ResourceKey.For("money.owed.row.receive");
    public static readonly ResourceKey Pay = ResourceKey.For("money.owed.row.pay");
    public static readonly ResourceKey TotalCustomers = ResourceKey.For("money.owed.total.customers");
    public static readonly ResourceKey TotalSuppliers = ResourceKey.For("money.owed.total.suppliers");
    public static readonly ResourceKey Terms = ResourceKey.For("money.owed.row.terms");
    /// <summary>
    /// EmptyCustomers and EmptySuppliers are separate keys, so each tab has its own empty-list
    /// text.
    /// </summary>
    public static readonly ResourceKey EmptyCustomers = ResourceKey.For("money.owed.empty.customers");
    public static readonly ResourceKey EmptySuppliers = ResourceKey.For("money.owed.empty.suppliers");
    // The credit a person has paid in advance, which is not the
    // shop's money but is the shop's liability.
    public static readonly ResourceKey AdvanceCustomers = ResourceKey.For("money.owed.advance.customers");
    public static readonly ResourceKey AdvanceSuppliers = ResourceKey.For("money.owed.advance.suppliers");
    /// <summary>
    /// Untied and ReadRefused are single keys for both tabs, while the table names come as a
    /// customers/suppliers pair, like the tabs.
    /// </summary>
    public static readonly ResourceKey Untied = ResourceKey.For("money.owed.untied");
    public static readonly ResourceKey ReadRefused = ResourceKey.For("money.owed.refused.read");
    public static readonly ResourceKey TableCustomersName = ResourceKey.For("money.owed.table.customers");
    public static readonly ResourceKey TableSuppliersName = ResourceKey.For("money.owed.table.suppliers");

    // --- The two panels ---
    public static readonly ResourceKey Cancel = ResourceKey.For("money.owed.panel.cancel");
    /// <summary>
    /// KeyEscape and KeyEnter sit beside Cancel under "panel", so both panels show the same key
    /// hints.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("money.owed.panel.key_escape");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("money.owed.panel.key_enter");
    public static readonly ResourceKey Note = ResourceKey.For("money.owed.panel.note");
    public static readonly ResourceKey NotePlaceholder = ResourceKey.For("money.owed.panel.note_placeholder");
    /// <summary>
    /// AmountUnreadable and Failed are panel-wide and separate from the receive-specific and
    /// pay-specific refusals below.
    /// </summary>
    public static readonly ResourceKey AmountUnreadable = ResourceKey.For("money.owed.panel.amount_unreadable");
    public static readonly ResourceKey Failed = ResourceKey.For("money.owed.panel.failed");

    /// <summary>
    /// The receive keys mirror the pay keys: title, current debt, amount, where the money goes,
    /// what remains after, and a plain submit plus a submit_amount variant.
    /// </summary>
    public static readonly ResourceKey ReceiveTitle = ResourceKey.For("money.owed.receive.title");
    public static readonly ResourceKey ReceiveOwes = ResourceKey.For("money.owed.receive.owes");
    public static readonly ResourceKey ReceiveAmount = ResourceKey.For("money.owed.receive.amount");
    public static readonly ResourceKey ReceiveHow = ResourceKey.For("money.owed.receive.how");
    /// <summary>
    /// ReceiveStillOwes, ReceiveClears and ReceiveOverpays are named for an amount below, equal to,
    /// or above what is owed.
    /// </summary>
    public static readonly ResourceKey ReceiveStillOwes = ResourceKey.For("money.owed.receive.still_owes");
    public static readonly ResourceKey ReceiveClears = ResourceKey.For("money.owed.receive.clears");
    public static readonly ResourceKey ReceiveOverpays = ResourceKey.For("money.owed.receive.overpays");
    public static readonly ResourceKey ReceiveArrives = ResourceKey.For("money.owed.receive.arrives");
    public static readonly ResourceKey ReceiveSubmit = ResourceKey.For("money.owed.receive.submit");
    public static readonly ResourceKey ReceiveSubmitAmount = ResourceKey.For("money.owed.receive.submit_amount");
    /// <summary>
    /// The receive side has four refusal keys under "refused"; the pay side below has nine, adding
    /// ones named for accounts, the drawer and a limit.
    /// </summary>
    public static readonly ResourceKey ReceiveAmountRequired = ResourceKey.For("money.owed.receive.refused.amount");
    public static readonly ResourceKey ReceiveNoWay = ResourceKey.For("money.owed.receive.refused.no_way");
    public static readonly ResourceKey ReceiveNotPermitted = ResourceKey.For("money.owed.receive.refused.not_permitted");
    public static readonly ResourceKey ReceiveUnknownCustomer = ResourceKey.For("money.owed.receive.refused.unknown_customer");
    public static readonly ResourceKey ReceiveDone = ResourceKey.For("money.owed.receive.done");

    public static readonly ResourceKey PayTitle = ResourceKey.For("money.owed.pay.title");
    public static readonly ResourceKey PayOwe = ResourceKey.For("money.owed.pay.owe");
    public static readonly ResourceKey PayAmount = ResourceKey.For("money.owed.pay.amount");
    public static readonly ResourceKey PayFrom = ResourceKey.For("money.owed.pay.from");
    public static readonly ResourceKey PayStillOwe = ResourceKey.For("money.owed.pay.still_owe");
    public static readonly ResourceKey PayClears = ResourceKey.For("money.owed.pay.clears");
    public static readonly ResourceKey PayAdvance = ResourceKey.For("money.owed.pay.advance");
    public static readonly ResourceKey PayLeaves = ResourceKey.For("money.owed.pay.leaves");
    public static readonly ResourceKey PaySubmit = ResourceKey.For("money.owed.pay.submit");
    public static readonly ResourceKey PaySubmitAmount = ResourceKey.For("money.owed.pay.submit_amount");

    public static readonly ResourceKey PayAmountRequired = ResourceKey.For("money.owed.pay.refused.amount");
    /// <summary>
    /// PayNoAccount and PayNoAccounts have different ids, one singular and one plural, so each
    /// names its own entry.
    /// </summary>
    public static readonly ResourceKey PayNoAccount = ResourceKey.For("money.owed.pay.refused.no_account");
    public static readonly ResourceKey PayOverdraw = ResourceKey.For("money.owed.pay.refused.overdraw");
    public static readonly ResourceKey PayDrawerNotPermitted = ResourceKey.For("money.owed.pay.refused.drawer_not_permitted");
    public static readonly ResourceKey PayExceedsDrawer = ResourceKey.For("money.owed.pay.refused.exceeds_drawer");
    public static readonly ResourceKey PayNotPermitted = ResourceKey.For("money.owed.pay.refused.not_permitted");
    public static readonly ResourceKey PayOverLimit = ResourceKey.For("money.owed.pay.refused.over_limit");
    public static readonly ResourceKey PayUnknownSupplier = ResourceKey.For("money.owed.pay.refused.unknown_supplier");
    public static readonly ResourceKey PayNoAccounts = ResourceKey.For("money.owed.pay.refused.no_accounts");
    /// <summary>
    /// PayDone and ReceiveDone end each panel's set with that panel's own completion text.
    /// </summary>
    public static readonly ResourceKey PayDone = ResourceKey.For("money.owed.pay.done");
}
