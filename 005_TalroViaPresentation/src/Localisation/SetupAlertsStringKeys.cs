namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resource keys for the setup alerts: their settings rows, dashboard cards,
/// counts, actions and confirm dialogs.
/// </summary>
public static class SetupAlertsStringKeys
{
    /// <summary>
    /// The menu entry; the card keys that follow name the four dashboard groups the alerts fall
    /// under.
    /// </summary>
    public static readonly ResourceKey Menu = ResourceKey.For("setup.alerts.menu");
    public static readonly ResourceKey CardStock = ResourceKey.For("setup.alerts.card.stock");
    public static readonly ResourceKey CardMoney = ResourceKey.For("setup.alerts.card.money");
    public static readonly ResourceKey CardBackup = ResourceKey.For("setup.alerts.card.backup");
    public static readonly ResourceKey CardCounter = ResourceKey.For("setup.alerts.card.counter");

    /// <summary>
    /// The seen keys build the sentence from parts, so the number and unit are placed
    /// in by the caller.
    /// </summary>
    public static readonly ResourceKey SeenHeading = ResourceKey.For("setup.alerts.seen.heading");
    public static readonly ResourceKey SeenHint = ResourceKey.For("setup.alerts.seen.hint");
    /// <summary>Seen-alert wording: "Seen within the last {n} {unit}."</summary>
    public static readonly ResourceKey SeenPrefix = ResourceKey.For("setup.alerts.seen.prefix");
    /// <summary>
    /// The unit is a separate key so the same sentence can speak of days or hours.
    /// </summary>
    public static readonly ResourceKey SeenUnit = ResourceKey.For("setup.alerts.seen.unit");
    public static readonly ResourceKey SeenBy = ResourceKey.For("setup.alerts.seen_by");
    public static readonly ResourceKey Synonyms = ResourceKey.For("setup.alerts.synonyms");
    /// <summary>"This computer" — the local step's name.</summary>
    public static readonly ResourceKey ThisComputer = ResourceKey.For("setup.alerts.this_computer");

    /// <summary>
    /// Each alert has a label for its row and a hint for the line under it; a new alert needs both
    /// keys in every language file.
    /// </summary>
    public static readonly ResourceKey LowStockLabel = ResourceKey.For("setup.alerts.low_stock.label");
    public static readonly ResourceKey LowStockHint = ResourceKey.For("setup.alerts.low_stock.hint");

    public static readonly ResourceKey OutOfStockLabel = ResourceKey.For("setup.alerts.out_of_stock.label");
    public static readonly ResourceKey OutOfStockHint = ResourceKey.For("setup.alerts.out_of_stock.hint");

    public static readonly ResourceKey NegativeStockLabel = ResourceKey.For("setup.alerts.negative_stock.label");
    public static readonly ResourceKey NegativeStockHint = ResourceKey.For("setup.alerts.negative_stock.hint");

    public static readonly ResourceKey SupplierPaymentsLabel = ResourceKey.For("setup.alerts.supplier_payments_due.label");
    public static readonly ResourceKey SupplierPaymentsHint = ResourceKey.For("setup.alerts.supplier_payments_due.hint");

    public static readonly ResourceKey HeldOrdersLabel = ResourceKey.For("setup.alerts.held_order_stale.label");
    public static readonly ResourceKey HeldOrdersHint = ResourceKey.For("setup.alerts.held_order_stale.hint");

    // A backup that is too old, a backup never set
    // up, and a backup that failed.
    public static readonly ResourceKey StaleBackupLabel = ResourceKey.For("setup.alerts.stale_backup.label");
    public static readonly ResourceKey StaleBackupHint = ResourceKey.For("setup.alerts.stale_backup.hint");
    public static readonly ResourceKey BackupNotSetUpLabel = ResourceKey.For("setup.alerts.backup_not_set_up.label");
    public static readonly ResourceKey BackupNotSetUpHint = ResourceKey.For("setup.alerts.backup_not_set_up.hint");
    public static readonly ResourceKey FailedBackupLabel = ResourceKey.For("setup.alerts.failed_backup.label");
    public static readonly ResourceKey FailedBackupHint = ResourceKey.For("setup.alerts.failed_backup.hint");

    // Outbox work left pending for too long.
    public static readonly ResourceKey StalledWorkLabel = ResourceKey.For("setup.alerts.stalled_pending_work.label");
    public static readonly ResourceKey StalledWorkHint = ResourceKey.For("setup.alerts.stalled_pending_work.hint");

    // The batch register's two alerts.
    public static readonly ResourceKey ExpiringProductsLabel = ResourceKey.For("setup.alerts.expiring_products.label");
    public static readonly ResourceKey ExpiringProductsHint = ResourceKey.For("setup.alerts.expiring_products.hint");
    public static readonly ResourceKey ExpiredProductsLabel = ResourceKey.For("setup.alerts.expired_products.label");
    public static readonly ResourceKey ExpiredProductsHint = ResourceKey.For("setup.alerts.expired_products.hint");

    // Devices still to complete and imported
    // products that were never stocked.
    public static readonly ResourceKey DevicesToCompleteLabel = ResourceKey.For("setup.alerts.devices_to_complete.label");
    public static readonly ResourceKey DevicesToCompleteHint = ResourceKey.For("setup.alerts.devices_to_complete.hint");
    public static readonly ResourceKey ImportedNeverStockedLabel = ResourceKey.For("setup.alerts.imported_products_never_stocked.label");
    public static readonly ResourceKey ImportedNeverStockedHint = ResourceKey.For("setup.alerts.imported_products_never_stocked.hint");
    /// <summary>
    /// CountToDo and OpenDevices go with the devices-to-complete alert: its count wording and the
    /// action that opens the devices.
    /// </summary>
    public static readonly ResourceKey CountToDo = ResourceKey.For("setup.alerts.count.to_do");
    public static readonly ResourceKey OpenDevices = ResourceKey.For("setup.alerts.open.devices");

    // Due or overdue instalments still unpaid after the grace.
    public static readonly ResourceKey CustomersOverdueLabel = ResourceKey.For("setup.alerts.overdue_customer_payments.label");
    public static readonly ResourceKey CustomersOverdueHint = ResourceKey.For("setup.alerts.overdue_customer_payments.hint");

    // The till alert.
    public static readonly ResourceKey TillLabel = ResourceKey.For("setup.alerts.till.label");
    /// <summary>
    /// TillLater is the till alert's put-off choice, with its own wording apart from the label and
    /// hint.
    /// </summary>
    public static readonly ResourceKey TillLater = ResourceKey.For("setup.alerts.till.later");
    public static readonly ResourceKey TillHint = ResourceKey.For("setup.alerts.till.hint");

    // The till on another computer.
    public static readonly ResourceKey ClientTill = ResourceKey.For("setup.alerts.client_till");

    // Customer accounts below zero.
    public static readonly ResourceKey AccountBelowZeroLabel = ResourceKey.For("setup.alerts.account_below_zero.label");
    public static readonly ResourceKey AccountBelowZeroHint = ResourceKey.For("setup.alerts.account_below_zero.hint");

    /// <summary>
    /// The count of accounts below zero.
    /// </summary>
    public static readonly ResourceKey CountAccounts = ResourceKey.For("setup.alerts.count.accounts");
    /// <summary>
    /// The action that opens the accounts below zero.
    /// </summary>
    public static readonly ResourceKey OpenAccounts = ResourceKey.For("setup.alerts.open.accounts");

    /// <summary>
    /// Returns taken without a receipt.
    /// </summary>
    public static readonly ResourceKey ReturnsWithoutReceiptLabel = ResourceKey.For("setup.alerts.returns_without_receipt.label");
    /// <summary>
    /// The label, hint, count and open action for this alert are kept together so they change
    /// together.
    /// </summary>
    public static readonly ResourceKey ReturnsWithoutReceiptHint = ResourceKey.For("setup.alerts.returns_without_receipt.hint");
    public static readonly ResourceKey CountReturns = ResourceKey.For("setup.alerts.count.returns");
    /// <summary>
    /// The action that opens the returns report.
    /// </summary>
    public static readonly ResourceKey OpenReturns = ResourceKey.For("setup.alerts.open.returns");

    /// <summary>The two sentence pieces around the early-warning threshold's number, and
    /// the words its unit names.
    /// <para>Held in fragments because languages differ in whether the number comes before
    /// its noun or after it.</para></summary>
    public static readonly ResourceKey ThresholdAhead = ResourceKey.For("setup.alerts.threshold.ahead");
    /// <summary>
    /// Two pieces are needed so the number can sit between them; a language that puts the number
    /// last leaves the after piece short or empty.
    /// </summary>
    public static readonly ResourceKey ThresholdAfter = ResourceKey.For("setup.alerts.threshold.after");
    /// <summary>
    /// Unit words are kept apart from the threshold pieces so the same pieces serve thresholds
    /// counted in days and in hours.
    /// </summary>
    public static readonly ResourceKey UnitDays = ResourceKey.For("setup.alerts.unit.days");
    public static readonly ResourceKey UnitHours = ResourceKey.For("setup.alerts.unit.hours");

    /// <summary>
    /// One count key per thing counted, so each language can word its own plural for products,
    /// bills, held orders and the rest.
    /// </summary>
    public static readonly ResourceKey CountProducts = ResourceKey.For("setup.alerts.count.products");
    public static readonly ResourceKey CountBills = ResourceKey.For("setup.alerts.count.bills");
    public static readonly ResourceKey CountHeld = ResourceKey.For("setup.alerts.count.held");
    public static readonly ResourceKey CountItems = ResourceKey.For("setup.alerts.count.items");
    public static readonly ResourceKey CountConsignments = ResourceKey.For("setup.alerts.count.consignments");
    public static readonly ResourceKey CountCustomers = ResourceKey.For("setup.alerts.count.customers");
    /// <summary>"Showing {n} of {m}."</summary>
    public static readonly ResourceKey CountShowing = ResourceKey.For("setup.alerts.count.showing");
    /// <summary>
    /// CountNone says a section has nothing in it; it is kept apart from Off, which says the switch
    /// itself is off.
    /// </summary>
    public static readonly ResourceKey CountNone = ResourceKey.For("setup.alerts.count.none");
    /// <summary>
    /// Recount is the count's own action, kept apart from the count sentences.
    /// </summary>
    public static readonly ResourceKey CountRecount = ResourceKey.For("setup.alerts.count.recount");
    /// <summary>A switch's state, told apart from a section being empty.</summary>
    public static readonly ResourceKey Off = ResourceKey.For("setup.alerts.off");

    /// <summary>
    /// Each open key names an action that takes the operator from an alert to the screen where it
    /// can be dealt with.
    /// </summary>
    public static readonly ResourceKey OpenStock = ResourceKey.For("setup.alerts.open.stock");
    public static readonly ResourceKey OpenBills = ResourceKey.For("setup.alerts.open.bills");
    /// <summary>The action that opens the batch register.</summary>
    public static readonly ResourceKey OpenBatches = ResourceKey.For("setup.alerts.open.batches");
    public static readonly ResourceKey OpenCredit = ResourceKey.For("setup.alerts.open.credit");
    public static readonly ResourceKey OpenBackup = ResourceKey.For("setup.alerts.open.backup");
    public static readonly ResourceKey OpenSales = ResourceKey.For("setup.alerts.open.sales");
    public static readonly ResourceKey OpenPending = ResourceKey.For("setup.alerts.open.pending");
    /// <summary>The action that opens the stock minimums.</summary>
    public static readonly ResourceKey OpenMinimums = ResourceKey.For("setup.alerts.open.minimums");
    /// <summary>
    /// The dashboard footer line, kept apart from the alerts page's footer lines below.
    /// </summary>
    public static readonly ResourceKey FooterDashboard = ResourceKey.For("setup.alerts.footer.dashboard");
    // The footer lines of the alerts page.
    public static readonly ResourceKey FooterAcknowledge = ResourceKey.For("setup.alerts.footer.acknowledge");
    public static readonly ResourceKey FooterRoles = ResourceKey.For("setup.alerts.footer.roles");
    public static readonly ResourceKey FooterRolesLink = ResourceKey.For("setup.alerts.footer.roles_link");

    /// <summary>The confirm dialog's words.
    /// <para>The name a dialog calls an alert by, so the headings and the lines never
    /// each hold their own copy.</para></summary>
    public static readonly ResourceKey ConfirmName = ResourceKey.For("setup.alerts.confirm.name");
    /// <summary>
    /// Dialog titles are per alert; alerts without their own title use the shared confirm wording.
    /// </summary>
    public static readonly ResourceKey ConfirmTitleNegativeStock = ResourceKey.For("setup.alerts.confirm.title.negative_stock");
    // The stalled-work row's own heading and line.
    public static readonly ResourceKey ConfirmTitleStalledWork = ResourceKey.For("setup.alerts.confirm.title.stalled_pending_work");
    /// <summary>
    /// The line that says what turning the alert off stops.
    /// </summary>
    public static readonly ResourceKey ConfirmStops = ResourceKey.For("setup.alerts.confirm.stops");
    /// <summary>Condition lines a dialog adds when one holds.</summary>
    public static readonly ResourceKey ConfirmStillNegativeStock = ResourceKey.For("setup.alerts.confirm.still.negative_stock");
    /// <summary>The backup alerts' dialog wording.</summary>
    public static readonly ResourceKey ConfirmTitleStaleBackup = ResourceKey.For("setup.alerts.confirm.title.stale_backup");
    /// <summary>
    /// The backup alerts each have their own dialog title but share one condition line,
    /// ConfirmStillBackup.
    /// </summary>
    public static readonly ResourceKey ConfirmTitleBackupNotSetUp = ResourceKey.For("setup.alerts.confirm.title.backup_not_set_up");
    public static readonly ResourceKey ConfirmTitleFailedBackup = ResourceKey.For("setup.alerts.confirm.title.failed_backup");
    public static readonly ResourceKey ConfirmStillBackup = ResourceKey.For("setup.alerts.confirm.still.backup");
    public static readonly ResourceKey ConfirmStillStalledWork = ResourceKey.For("setup.alerts.confirm.still.stalled_pending_work");
    /// <summary>
    /// The closing lines of the dialog: a related alert still on, how to turn this one back on, and
    /// that the choice was recorded.
    /// </summary>
    public static readonly ResourceKey ConfirmSiblingOn = ResourceKey.For("setup.alerts.confirm.sibling_on");
    public static readonly ResourceKey ConfirmBackOn = ResourceKey.For("setup.alerts.confirm.back_on");
    public static readonly ResourceKey ConfirmRecorded = ResourceKey.For("setup.alerts.confirm.recorded");
    /// <summary>
    /// Keep and Turn off are the dialog's two buttons; keep leaves the alert on.
    /// </summary>
    public static readonly ResourceKey ConfirmKeep = ResourceKey.For("setup.alerts.confirm.keep");
    public static readonly ResourceKey ConfirmTurnOff = ResourceKey.For("setup.alerts.confirm.turn_off");
}
