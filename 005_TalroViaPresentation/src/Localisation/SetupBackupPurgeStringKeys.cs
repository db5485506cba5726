/*
 * Declares the keys for the past-sales deletion tab as static read-only fields, each made once by
 * ResourceKey.For. All but the tab caption use strings under "setup.backup.purge.". The fields
 * follow the tab's flow: labels and intro, the keep-from date and counting, the count breakdown
 * and not-ready notes, the confirmation list, then password, progress and the done screen, and
 * finally the refusal texts. No field reads another, so their textual initialisation order carries
 * no dependency.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// String keys for the past-sales deletion tab on the Backups &amp; data page.
/// </summary>
public static class SetupBackupPurgeStringKeys
{
    /// <summary>
    /// This string lives under "setup.backup.tab.", beside the backup and restore tab captions in
    /// SetupBackupStringKeys, rather than under "setup.backup.purge.". A search for the purge
    /// prefix will therefore not find it.
    /// </summary>
    public static readonly ResourceKey TabHistory = ResourceKey.For("setup.backup.tab.history");

    public static readonly ResourceKey Label = ResourceKey.For("setup.backup.purge.label");
    public static readonly ResourceKey Hint = ResourceKey.For("setup.backup.purge.hint");
    /// <summary>Plain-English comparison for the Find screen's term map.</summary>
    public static readonly ResourceKey Synonyms = ResourceKey.For("setup.backup.purge.synonyms");
    public static readonly ResourceKey CardTitle = ResourceKey.For("setup.backup.purge.card_title");
    public static readonly ResourceKey Intro = ResourceKey.For("setup.backup.purge.intro");
    // --- The keep-from date ---
    public static readonly ResourceKey KeepFromLabel = ResourceKey.For("setup.backup.purge.keep_from");
    public static readonly ResourceKey KeepFromHint = ResourceKey.For("setup.backup.purge.keep_from_hint");
    public static readonly ResourceKey CalendarLabel = ResourceKey.For("setup.backup.purge.calendar_label");
    public static readonly ResourceKey CountButton = ResourceKey.For("setup.backup.purge.count_button");
    public static readonly ResourceKey Counting = ResourceKey.For("setup.backup.purge.counting");
    public static readonly ResourceKey DeleteButton = ResourceKey.For("setup.backup.purge.delete_button");
    /// <summary>
    /// The four Needs keys share a "needs_" prefix inside one segment. Nothing here builds these
    /// strings from parts, so a fifth would need its own field.
    /// </summary>
    public static readonly ResourceKey NeedsDay = ResourceKey.For("setup.backup.purge.needs_day");
    public static readonly ResourceKey NeedsCount = ResourceKey.For("setup.backup.purge.needs_count");
    public static readonly ResourceKey NeedsFix = ResourceKey.For("setup.backup.purge.needs_fix");
    public static readonly ResourceKey NeedsSomething = ResourceKey.For("setup.backup.purge.needs_something");
    public static readonly ResourceKey CountHeading = ResourceKey.For("setup.backup.purge.count_heading");
    /// <summary>
    /// The seven count keys run from sales to other. Each is its own field, so a caller showing all
    /// of them has to name every one rather than loop over the class.
    /// </summary>
    public static readonly ResourceKey CountSales = ResourceKey.For("setup.backup.purge.count_sales");
    public static readonly ResourceKey CountReturns = ResourceKey.For("setup.backup.purge.count_returns");
    public static readonly ResourceKey CountPurchases = ResourceKey.For("setup.backup.purge.count_purchases");
    public static readonly ResourceKey CountExpenses = ResourceKey.For("setup.backup.purge.count_expenses");
    public static readonly ResourceKey CountMoney = ResourceKey.For("setup.backup.purge.count_money");
    public static readonly ResourceKey CountStock = ResourceKey.For("setup.backup.purge.count_stock");
    public static readonly ResourceKey CountOther = ResourceKey.For("setup.backup.purge.count_other");
    public static readonly ResourceKey KeptNote = ResourceKey.For("setup.backup.purge.kept_note");
    /// <summary>
    /// From here to TillText the keys come in Lead and Text pairs: Nothing, Backup, Others and
    /// Till. Each pair is two independent fields, so a rename has to be kept matched by hand.
    /// </summary>
    public static readonly ResourceKey NothingLead = ResourceKey.For("setup.backup.purge.nothing_lead");
    public static readonly ResourceKey NothingText = ResourceKey.For("setup.backup.purge.nothing_text");
    public static readonly ResourceKey BackupLead = ResourceKey.For("setup.backup.purge.backup_lead");
    /// <summary>Placeholders: 0 = when the safety copy was taken, 1 = where it was written to (a disk), 2 = its size.</summary>
    public static readonly ResourceKey BackupText = ResourceKey.For("setup.backup.purge.backup_text");
    public static readonly ResourceKey OthersLead = ResourceKey.For("setup.backup.purge.others_lead");
    /// <summary>One placeholder: 0 = how many computers are running there.</summary>
    public static readonly ResourceKey OthersText = ResourceKey.For("setup.backup.purge.others_text");
    public static readonly ResourceKey TillLead = ResourceKey.For("setup.backup.purge.till_lead");
    public static readonly ResourceKey TillText = ResourceKey.For("setup.backup.purge.till_text");
    // --- The confirmation step ---
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("setup.backup.purge.confirm_title");
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("setup.backup.purge.confirm_note");
    public static readonly ResourceKey ConfirmButton = ResourceKey.For("setup.backup.purge.confirm_button");
    public static readonly ResourceKey ConfirmListHeading = ResourceKey.For("setup.backup.purge.confirm_list_heading");
    public static readonly ResourceKey ConfirmGoneLead = ResourceKey.For("setup.backup.purge.confirm_gone_lead");
    public static readonly ResourceKey ConfirmGoneText = ResourceKey.For("setup.backup.purge.confirm_gone_text");
    /// <summary>
    /// Reports, Balances and Duty follow the Gone pair with the same Lead and Text naming, giving
    /// four pairs in the confirmation list.
    /// </summary>
    public static readonly ResourceKey ConfirmReportsLead = ResourceKey.For("setup.backup.purge.confirm_reports_lead");
    public static readonly ResourceKey ConfirmReportsText = ResourceKey.For("setup.backup.purge.confirm_reports_text");
    public static readonly ResourceKey ConfirmBalancesLead = ResourceKey.For("setup.backup.purge.confirm_balances_lead");
    public static readonly ResourceKey ConfirmBalancesText = ResourceKey.For("setup.backup.purge.confirm_balances_text");
    public static readonly ResourceKey ConfirmDutyLead = ResourceKey.For("setup.backup.purge.confirm_duty_lead");
    public static readonly ResourceKey ConfirmDutyText = ResourceKey.For("setup.backup.purge.confirm_duty_text");
    // --- The password prompt + progress + done ---
    public static readonly ResourceKey PasswordLabel = ResourceKey.For("setup.backup.purge.password_label");
    public static readonly ResourceKey NeedsPassword = ResourceKey.For("setup.backup.purge.needs_password");
    /// <summary>
    /// ProgressLabel, ProgressDetail, DoneHeadline and DoneMessage repeat names from
    /// SetupBackupStringKeys. Only the class name tells the purge strings apart from the restore
    /// ones.
    /// </summary>
    public static readonly ResourceKey ProgressLabel = ResourceKey.For("setup.backup.purge.progress_label");
    public static readonly ResourceKey ProgressDetail = ResourceKey.For("setup.backup.purge.progress_detail");
    public static readonly ResourceKey DoneHeadline = ResourceKey.For("setup.backup.purge.done_headline");
    public static readonly ResourceKey DoneMessage = ResourceKey.For("setup.backup.purge.done_message");
    /// <summary>
    /// The three tile keys sit between the done message and the done button. Of them, only
    /// TileKeptFrom documents a placeholder.
    /// </summary>
    public static readonly ResourceKey TileDeleted = ResourceKey.For("setup.backup.purge.tile_deleted");
    public static readonly ResourceKey TileOpening = ResourceKey.For("setup.backup.purge.tile_opening");
    /// <summary>Placeholder: 0 = the kept-from date.</summary>
    public static readonly ResourceKey TileKeptFrom = ResourceKey.For("setup.backup.purge.tile_kept_from");
    public static readonly ResourceKey DoneButton = ResourceKey.For("setup.backup.purge.done_button");
    public static readonly ResourceKey Toast = ResourceKey.For("setup.backup.purge.toast");
    // --- Not-ready text the dialog prints when the purge refuses ---
    public static readonly ResourceKey RefusedPassword = ResourceKey.For("setup.backup.purge.refused_password");
    public static readonly ResourceKey RefusedWord = ResourceKey.For("setup.backup.purge.refused_word");
    /// <summary>Placeholders: 0 = how many more closed days, 1 = past which date.</summary>
    public static readonly ResourceKey RefusedDay = ResourceKey.For("setup.backup.purge.refused_day");
    public static readonly ResourceKey RefusedBackup = ResourceKey.For("setup.backup.purge.refused_backup");
    public static readonly ResourceKey RefusedOthers = ResourceKey.For("setup.backup.purge.refused_others");
    public static readonly ResourceKey RefusedTill = ResourceKey.For("setup.backup.purge.refused_till");
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("setup.backup.purge.refused_failed");
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("setup.backup.purge.refused_permission");
    public static readonly ResourceKey RefusedUnexpected = ResourceKey.For("setup.backup.purge.refused_unexpected");
    /// <summary>Printed when the count itself cannot be made.</summary>
    public static readonly ResourceKey CountFailed = ResourceKey.For("setup.backup.purge.count_failed");
}
