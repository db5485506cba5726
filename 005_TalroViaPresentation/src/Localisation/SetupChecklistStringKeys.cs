/*
 * Holds one static readonly ResourceKey for each piece of text the set-up checklist shows, each
 * built by ResourceKey.For from a string under setup.checklist. Most items use the same five
 * endings, label_, why_, opens_, action_ and done_, each followed by the item's name. A few items
 * add choice_ and done_choice_ keys or a second done reading. The fields are set together, in the
 * order written, the first time the class is touched, so a throw from ResourceKey.For on any one
 * string makes the whole class fail to initialise. There are no methods and no other state, and
 * nothing here chooses which key is used.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The set-up section's <see cref="ResourceKey"/> constants — everything
/// the checklist itself says: its title, progress reading and pills, and
/// for each item its label, why line, what its Open button opens, the
/// button itself, and how it reads once ticked off.
/// </summary>
public static class SetupChecklistStringKeys
{
    // ---------------------------------------------------------------
    // The set-up list, the pills, and the progress reading
    // ---------------------------------------------------------------

    /// <summary>The title over the list.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("setup.checklist.title");

    /// <summary>Shown once every set-up item is done.</summary>
    public static readonly ResourceKey AllDone = ResourceKey.For("setup.checklist.all_done");

    /// <summary>The progress reading over the set-up list.</summary>
    public static readonly ResourceKey Progress = ResourceKey.For("setup.checklist.progress");

    /// <summary>
    /// ProgressAll is a second progress reading next to Progress, with its own string progress_all.
    /// The class keeps both and does not pick between them.
    /// </summary>
    public static readonly ResourceKey ProgressAll = ResourceKey.For("setup.checklist.progress_all");

    /// <summary>The left pill's unit.</summary>
    public static readonly ResourceKey Left = ResourceKey.For("setup.checklist.left");

    /// <summary>
    /// LeftHere and LeftPill extend the left_ stem of Left, giving three left keys in all.
    /// </summary>
    public static readonly ResourceKey LeftHere = ResourceKey.For("setup.checklist.left_here");

    /// <summary>
    /// LeftPill maps to left_pill, a string separate from Left, which the summary above describes
    /// as the pill's unit.
    /// </summary>
    public static readonly ResourceKey LeftPill = ResourceKey.For("setup.checklist.left_pill");

    /// <summary>
    /// DoneTail and DoneOpen use the done_ prefix that the per-item ticked-off keys also use, but
    /// their strings name no item, so they cannot clash with an item's done_ key.
    /// </summary>
    public static readonly ResourceKey DoneTail = ResourceKey.For("setup.checklist.done_tail");

    public static readonly ResourceKey DoneOpen = ResourceKey.For("setup.checklist.done_open");

    /// <summary>The note under the set-up list, saying the client did
    /// it themselves.</summary>
    public static readonly ResourceKey ClientNote = ResourceKey.For("setup.checklist.client_note");

    /// <summary>The set-up search box's hint.</summary>
    public static readonly ResourceKey SearchHint = ResourceKey.For("setup.checklist.search_hint");

    /// <summary>The set-up search box's synonyms.</summary>
    public static readonly ResourceKey SearchSynonyms = ResourceKey.For("setup.checklist.search_synonyms");

    /// <summary>One card's why line.</summary>
    public static readonly ResourceKey WhyProducts = ResourceKey.For("setup.checklist.why_products");
    /// <summary>
    /// WhyPrinter, WhyPayment and WhyStaff follow WhyProducts with the same why_ stem. None of
    /// these first four items, products, printer, payment and staff, has a label_ key in this
    /// class, unlike Returns and every item after it.
    /// </summary>
    public static readonly ResourceKey WhyPrinter = ResourceKey.For("setup.checklist.why_printer");
    public static readonly ResourceKey WhyPayment = ResourceKey.For("setup.checklist.why_payment");
    public static readonly ResourceKey WhyStaff = ResourceKey.For("setup.checklist.why_staff");

    /// <summary>What a card's Open button opens.</summary>
    public static readonly ResourceKey OpensProducts = ResourceKey.For("setup.checklist.opens_products");
    /// <summary>
    /// The opens_ keys for the first four items, in the same order as the why_ keys: products,
    /// printer, payment, staff.
    /// </summary>
    public static readonly ResourceKey OpensPrinter = ResourceKey.For("setup.checklist.opens_printer");
    public static readonly ResourceKey OpensPayment = ResourceKey.For("setup.checklist.opens_payment");
    public static readonly ResourceKey OpensStaff = ResourceKey.For("setup.checklist.opens_staff");
    /// <summary>The Open button on each card.</summary>
    public static readonly ResourceKey ActionProducts = ResourceKey.For("setup.checklist.action_products");
    /// <summary>
    /// The action_ keys keep that same order: products, printer, payment, staff.
    /// </summary>
    public static readonly ResourceKey ActionPrinter = ResourceKey.For("setup.checklist.action_printer");
    public static readonly ResourceKey ActionPayment = ResourceKey.For("setup.checklist.action_payment");
    public static readonly ResourceKey ActionStaff = ResourceKey.For("setup.checklist.action_staff");

    /// <summary>How a card reads once ticked off.</summary>
    public static readonly ResourceKey DoneProducts = ResourceKey.For("setup.checklist.done_products");
    /// <summary>
    /// Printer and staff each have two done readings (DonePrinter and DonePrinterNone, DoneStaff
    /// and DoneStaffAlone), while products and payment have one each.
    /// </summary>
    public static readonly ResourceKey DonePrinter = ResourceKey.For("setup.checklist.done_printer");
    public static readonly ResourceKey DonePrinterNone = ResourceKey.For("setup.checklist.done_printer_none");
    public static readonly ResourceKey DonePayment = ResourceKey.For("setup.checklist.done_payment");
    /// <summary>The staff card's own done reading.</summary>
    public static readonly ResourceKey DoneStaff = ResourceKey.For("setup.checklist.done_staff");

    /// <summary>
    /// DoneStaffAlone is the second staff done reading, with the string done_staff_alone. The
    /// summary above DoneStaff covers that field only.
    /// </summary>
    public static readonly ResourceKey DoneStaffAlone = ResourceKey.For("setup.checklist.done_staff_alone");

    /// <summary>The Returns card's label.</summary>
    public static readonly ResourceKey LabelReturns = ResourceKey.For("setup.checklist.label_returns");

    /// <summary>Why Returns has a card at all.</summary>
    public static readonly ResourceKey WhyReturns = ResourceKey.For("setup.checklist.why_returns");

    /// <summary>Opens — names the screen it goes to, like every other card.</summary>
    public static readonly ResourceKey OpensReturns = ResourceKey.For("setup.checklist.opens_returns");

    /// <summary>The Open button on the Returns card.</summary>
    public static readonly ResourceKey ActionReturns = ResourceKey.For("setup.checklist.action_returns");

    /// <summary>The Returns card, ticked off.</summary>
    public static readonly ResourceKey DoneReturns = ResourceKey.For("setup.checklist.done_returns");

    // ---------------------------------------------------------------
    // Staff logins, approvals, backups and tax numbers
    // ---------------------------------------------------------------

    /// <summary>Staff logins card — label.</summary>
    public static readonly ResourceKey LabelPermissions = ResourceKey.For("setup.checklist.label_permissions");

    /// <summary>Why logins.</summary>
    public static readonly ResourceKey WhyPermissions = ResourceKey.For("setup.checklist.why_permissions");

    /// <summary>
    /// OpensPermissions and ActionPermissions complete the five keys for the staff logins item. Its
    /// strings use the word permissions, not logins, the word in its summaries.
    /// </summary>
    public static readonly ResourceKey OpensPermissions = ResourceKey.For("setup.checklist.opens_permissions");
    public static readonly ResourceKey ActionPermissions = ResourceKey.For("setup.checklist.action_permissions");

    /// <summary>Staff logins, ticked off.</summary>
    public static readonly ResourceKey DonePermissions = ResourceKey.For("setup.checklist.done_permissions");

    /// <summary>Approvals card — label.</summary>
    public static readonly ResourceKey LabelApprovals = ResourceKey.For("setup.checklist.label_approvals");

    /// <summary>Why approvals.</summary>
    public static readonly ResourceKey WhyApprovals = ResourceKey.For("setup.checklist.why_approvals");

    /// <summary>
    /// Approvals follows the same five-key pattern, each string ending in approvals.
    /// </summary>
    public static readonly ResourceKey OpensApprovals = ResourceKey.For("setup.checklist.opens_approvals");
    public static readonly ResourceKey ActionApprovals = ResourceKey.For("setup.checklist.action_approvals");

    /// <summary>Approvals, ticked off.</summary>
    public static readonly ResourceKey DoneApprovals = ResourceKey.For("setup.checklist.done_approvals");

    /// <summary>Offsite backup card — label.</summary>
    public static readonly ResourceKey LabelBackup = ResourceKey.For("setup.checklist.label_backup");

    /// <summary>Why offsite backup.</summary>
    public static readonly ResourceKey WhyBackup = ResourceKey.For("setup.checklist.why_backup");

    /// <summary>
    /// The backup item's strings use plain backup. Offsite, the word in its summaries, appears in
    /// none of them.
    /// </summary>
    public static readonly ResourceKey OpensBackup = ResourceKey.For("setup.checklist.opens_backup");
    public static readonly ResourceKey ActionBackup = ResourceKey.For("setup.checklist.action_backup");

    /// <summary>Offsite backup, ticked off.</summary>
    public static readonly ResourceKey DoneBackup = ResourceKey.For("setup.checklist.done_backup");

    /// <summary>The second backup item — where backups go.</summary>
    public static readonly ResourceKey LabelBackupLocation = ResourceKey.For("setup.checklist.label_backup_location");

    /// <summary>Why a second backup location.</summary>
    public static readonly ResourceKey WhyBackupLocation = ResourceKey.For("setup.checklist.why_backup_location");

    /// <summary>
    /// The backup location item has its own full set of five strings ending backup_location, so
    /// none of them equal the backup item's strings.
    /// </summary>
    public static readonly ResourceKey OpensBackupLocation = ResourceKey.For("setup.checklist.opens_backup_location");
    public static readonly ResourceKey ActionBackupLocation = ResourceKey.For("setup.checklist.action_backup_location");

    /// <summary>Backup location, ticked off.</summary>
    public static readonly ResourceKey DoneBackupLocation = ResourceKey.For("setup.checklist.done_backup_location");

    /// <summary>The tax-numbers card — label.</summary>
    public static readonly ResourceKey LabelTaxNumbers = ResourceKey.For("setup.checklist.label_tax_numbers");

    /// <summary>Why tax numbers.</summary>
    public static readonly ResourceKey WhyTaxNumbers = ResourceKey.For("setup.checklist.why_tax_numbers");

    /// <summary>
    /// Tax numbers completes its five keys under setup.checklist.; they are separate from the
    /// setup.business.tax. keys in SetupBusinessStringKeys.
    /// </summary>
    public static readonly ResourceKey OpensTaxNumbers = ResourceKey.For("setup.checklist.opens_tax_numbers");
    public static readonly ResourceKey ActionTaxNumbers = ResourceKey.For("setup.checklist.action_tax_numbers");

    /// <summary>Tax numbers, ticked off.</summary>
    public static readonly ResourceKey DoneTaxNumbers = ResourceKey.For("setup.checklist.done_tax_numbers");

    // ---------------------------------------------------------------
    // POS rules, credit, opening, day start and receipt design
    // ---------------------------------------------------------------

    public static readonly ResourceKey LabelPosRules = ResourceKey.For("setup.checklist.label_pos_rules");
    /// <summary>
    /// From POS rules to the end the keys have no summaries, but each item still has label_, why_,
    /// opens_, action_ and done_ strings named after it, here pos_rules.
    /// </summary>
    public static readonly ResourceKey WhyPosRules = ResourceKey.For("setup.checklist.why_pos_rules");
    public static readonly ResourceKey OpensPosRules = ResourceKey.For("setup.checklist.opens_pos_rules");
    public static readonly ResourceKey ActionPosRules = ResourceKey.For("setup.checklist.action_pos_rules");
    public static readonly ResourceKey DonePosRules = ResourceKey.For("setup.checklist.done_pos_rules");

    public static readonly ResourceKey LabelCredit = ResourceKey.For("setup.checklist.label_credit");
    /// <summary>
    /// The credit item's strings all end in credit.
    /// </summary>
    public static readonly ResourceKey WhyCredit = ResourceKey.For("setup.checklist.why_credit");
    public static readonly ResourceKey OpensCredit = ResourceKey.For("setup.checklist.opens_credit");
    public static readonly ResourceKey ActionCredit = ResourceKey.For("setup.checklist.action_credit");
    public static readonly ResourceKey DoneCredit = ResourceKey.For("setup.checklist.done_credit");

    public static readonly ResourceKey LabelOpening = ResourceKey.For("setup.checklist.label_opening");
    /// <summary>
    /// Opening has seven keys: the usual five plus ChoiceOpening and DoneChoiceOpening.
    /// </summary>
    public static readonly ResourceKey WhyOpening = ResourceKey.For("setup.checklist.why_opening");
    public static readonly ResourceKey OpensOpening = ResourceKey.For("setup.checklist.opens_opening");
    public static readonly ResourceKey ActionOpening = ResourceKey.For("setup.checklist.action_opening");
    public static readonly ResourceKey DoneOpening = ResourceKey.For("setup.checklist.done_opening");
    /// <summary>
    /// ChoiceOpening and DoneChoiceOpening add a choice_ key and a done_choice_ reading beside the
    /// plain done_opening. In this class only opening, devices and second computer have such a
    /// pair.
    /// </summary>
    public static readonly ResourceKey ChoiceOpening = ResourceKey.For("setup.checklist.choice_opening");
    public static readonly ResourceKey DoneChoiceOpening = ResourceKey.For("setup.checklist.done_choice_opening");

    public static readonly ResourceKey LabelDayStart = ResourceKey.For("setup.checklist.label_day_start");
    /// <summary>
    /// The day start item's strings end in day_start.
    /// </summary>
    public static readonly ResourceKey WhyDayStart = ResourceKey.For("setup.checklist.why_day_start");
    public static readonly ResourceKey OpensDayStart = ResourceKey.For("setup.checklist.opens_day_start");
    public static readonly ResourceKey ActionDayStart = ResourceKey.For("setup.checklist.action_day_start");
    public static readonly ResourceKey DoneDayStart = ResourceKey.For("setup.checklist.done_day_start");

    public static readonly ResourceKey LabelReceiptDesign = ResourceKey.For("setup.checklist.label_receipt_design");
    /// <summary>
    /// The receipt design item's strings end in receipt_design.
    /// </summary>
    public static readonly ResourceKey WhyReceiptDesign = ResourceKey.For("setup.checklist.why_receipt_design");
    public static readonly ResourceKey OpensReceiptDesign = ResourceKey.For("setup.checklist.opens_receipt_design");
    public static readonly ResourceKey ActionReceiptDesign = ResourceKey.For("setup.checklist.action_receipt_design");
    public static readonly ResourceKey DoneReceiptDesign = ResourceKey.For("setup.checklist.done_receipt_design");

    // ---------------------------------------------------------------
    // Numbering, low stock, alerts, devices and a second computer
    // ---------------------------------------------------------------

    public static readonly ResourceKey LabelNumbering = ResourceKey.For("setup.checklist.label_numbering");
    /// <summary>
    /// Numbering and every item after it follow the five-key pattern. The item name appears in each
    /// of its strings, so no two items share a key.
    /// </summary>
    public static readonly ResourceKey WhyNumbering = ResourceKey.For("setup.checklist.why_numbering");
    public static readonly ResourceKey OpensNumbering = ResourceKey.For("setup.checklist.opens_numbering");
    public static readonly ResourceKey ActionNumbering = ResourceKey.For("setup.checklist.action_numbering");
    public static readonly ResourceKey DoneNumbering = ResourceKey.For("setup.checklist.done_numbering");

    public static readonly ResourceKey LabelLowStock = ResourceKey.For("setup.checklist.label_low_stock");
    /// <summary>
    /// The low stock item's strings end in low_stock.
    /// </summary>
    public static readonly ResourceKey WhyLowStock = ResourceKey.For("setup.checklist.why_low_stock");
    public static readonly ResourceKey OpensLowStock = ResourceKey.For("setup.checklist.opens_low_stock");
    public static readonly ResourceKey ActionLowStock = ResourceKey.For("setup.checklist.action_low_stock");
    public static readonly ResourceKey DoneLowStock = ResourceKey.For("setup.checklist.done_low_stock");

    public static readonly ResourceKey LabelAlerts = ResourceKey.For("setup.checklist.label_alerts");
    /// <summary>
    /// The alerts item's strings end in alerts.
    /// </summary>
    public static readonly ResourceKey WhyAlerts = ResourceKey.For("setup.checklist.why_alerts");
    public static readonly ResourceKey OpensAlerts = ResourceKey.For("setup.checklist.opens_alerts");
    public static readonly ResourceKey ActionAlerts = ResourceKey.For("setup.checklist.action_alerts");
    public static readonly ResourceKey DoneAlerts = ResourceKey.For("setup.checklist.done_alerts");

    public static readonly ResourceKey LabelDevices = ResourceKey.For("setup.checklist.label_devices");
    /// <summary>
    /// Devices has the usual five keys, followed by a choice pair.
    /// </summary>
    public static readonly ResourceKey WhyDevices = ResourceKey.For("setup.checklist.why_devices");
    public static readonly ResourceKey OpensDevices = ResourceKey.For("setup.checklist.opens_devices");
    public static readonly ResourceKey ActionDevices = ResourceKey.For("setup.checklist.action_devices");
    public static readonly ResourceKey DoneDevices = ResourceKey.For("setup.checklist.done_devices");
    /// <summary>
    /// ChoiceDevices and DoneChoiceDevices are the devices item's choice_ key and its done_choice_
    /// reading, kept apart from done_devices.
    /// </summary>
    public static readonly ResourceKey ChoiceDevices = ResourceKey.For("setup.checklist.choice_devices");
    public static readonly ResourceKey DoneChoiceDevices = ResourceKey.For("setup.checklist.done_choice_devices");

    public static readonly ResourceKey LabelSecondComputer = ResourceKey.For("setup.checklist.label_second_computer");
    /// <summary>
    /// Second computer has the usual five keys, followed by a choice pair.
    /// </summary>
    public static readonly ResourceKey WhySecondComputer = ResourceKey.For("setup.checklist.why_second_computer");
    public static readonly ResourceKey OpensSecondComputer = ResourceKey.For("setup.checklist.opens_second_computer");
    public static readonly ResourceKey ActionSecondComputer = ResourceKey.For("setup.checklist.action_second_computer");
    public static readonly ResourceKey DoneSecondComputer = ResourceKey.For("setup.checklist.done_second_computer");
    /// <summary>
    /// ChoiceSecondComputer and DoneChoiceSecondComputer are this item's choice_ key and
    /// done_choice_ reading, the last of the three such pairs.
    /// </summary>
    public static readonly ResourceKey ChoiceSecondComputer = ResourceKey.For("setup.checklist.choice_second_computer");
    public static readonly ResourceKey DoneChoiceSecondComputer = ResourceKey.For("setup.checklist.done_choice_second_computer");

    // ---------------------------------------------------------------
    // Price lists, customer groups and attendance pay
    // ---------------------------------------------------------------

    public static readonly ResourceKey LabelPriceLists = ResourceKey.For("setup.checklist.label_price_lists");
    /// <summary>
    /// The price lists item's strings end in price_lists.
    /// </summary>
    public static readonly ResourceKey WhyPriceLists = ResourceKey.For("setup.checklist.why_price_lists");
    public static readonly ResourceKey OpensPriceLists = ResourceKey.For("setup.checklist.opens_price_lists");
    public static readonly ResourceKey ActionPriceLists = ResourceKey.For("setup.checklist.action_price_lists");
    public static readonly ResourceKey DonePriceLists = ResourceKey.For("setup.checklist.done_price_lists");

    public static readonly ResourceKey LabelCustomerGroups = ResourceKey.For("setup.checklist.label_customer_groups");
    /// <summary>
    /// The customer groups item's strings end in customer_groups.
    /// </summary>
    public static readonly ResourceKey WhyCustomerGroups = ResourceKey.For("setup.checklist.why_customer_groups");
    public static readonly ResourceKey OpensCustomerGroups = ResourceKey.For("setup.checklist.opens_customer_groups");
    public static readonly ResourceKey ActionCustomerGroups = ResourceKey.For("setup.checklist.action_customer_groups");
    public static readonly ResourceKey DoneCustomerGroups = ResourceKey.For("setup.checklist.done_customer_groups");

    public static readonly ResourceKey LabelAttendancePay = ResourceKey.For("setup.checklist.label_attendance_pay");
    /// <summary>
    /// Attendance pay is the last item; its strings end in attendance_pay.
    /// </summary>
    public static readonly ResourceKey WhyAttendancePay = ResourceKey.For("setup.checklist.why_attendance_pay");
    public static readonly ResourceKey OpensAttendancePay = ResourceKey.For("setup.checklist.opens_attendance_pay");
    public static readonly ResourceKey ActionAttendancePay = ResourceKey.For("setup.checklist.action_attendance_pay");
    public static readonly ResourceKey DoneAttendancePay = ResourceKey.For("setup.checklist.done_attendance_pay");
}
