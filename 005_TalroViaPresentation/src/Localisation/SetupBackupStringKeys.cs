/*
 * Defines the keys for the backups and data page as static read-only fields, each made once by
 * ResourceKey.For from a string under "setup.backup.". The order follows the page: subtitle and
 * tabs, taking backups and choosing their folder along with the folder-change results, then the
 * schedule, history and restore rows. Next come the health card and its state sentences, the
 * history table, the restore steps from choosing a file through confirmation to the done screen,
 * and a separate set for the Lite posture. Fields do not reference each other, so their
 * initialisation order carries no dependency.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// String keys for the backups &amp; data page.
/// </summary>
public static class SetupBackupStringKeys
{
    /// <summary>Under the page title: what the sections are for.</summary>
    public static readonly ResourceKey PageSubtitle = ResourceKey.For("setup.backup.subtitle");

    /// <summary>
    /// The history tab caption, under the same "setup.backup.tab." segment, is TabHistory in
    /// SetupBackupPurgeStringKeys.
    /// </summary>
    public static readonly ResourceKey TabBackup = ResourceKey.For("setup.backup.tab.backup");
    public static readonly ResourceKey TabRestore = ResourceKey.For("setup.backup.tab.restore");

    public static readonly ResourceKey TakeLabel = ResourceKey.For("setup.backup.take.label");
    public static readonly ResourceKey TakeHint = ResourceKey.For("setup.backup.take.hint");
    /// <summary>Plain-English comparison for the Find screen's term map.</summary>
    public static readonly ResourceKey TakeSynonyms = ResourceKey.For("setup.backup.take.synonyms");
    public static readonly ResourceKey FolderLabel = ResourceKey.For("setup.backup.folder.label");
    public static readonly ResourceKey FolderHint = ResourceKey.For("setup.backup.folder.hint");
    /// <summary>Plain-English comparison for the Find screen's term map.</summary>
    public static readonly ResourceKey FolderSynonyms = ResourceKey.For("setup.backup.folder.synonyms");
    public static readonly ResourceKey ChangeFolder = ResourceKey.For("setup.backup.folder.change");
    public static readonly ResourceKey ChangeFolderTitle = ResourceKey.For("setup.backup.folder.change_title");
    /// <summary>
    /// FolderSystemLead and FolderSystemText form a Lead and Text pair. The health card and restore
    /// confirmation below use the same two-part naming.
    /// </summary>
    public static readonly ResourceKey FolderSystemLead = ResourceKey.For("setup.backup.folder.system_lead");
    public static readonly ResourceKey FolderSystemText = ResourceKey.For("setup.backup.folder.system_text");
    // --- Results of changing the backup folder ---
    public static readonly ResourceKey FolderChanged = ResourceKey.For("setup.backup.folder.changed");
    public static readonly ResourceKey FolderSame = ResourceKey.For("setup.backup.folder.same");
    public static readonly ResourceKey FolderInsideData = ResourceKey.For("setup.backup.folder.inside_data");
    public static readonly ResourceKey FolderNotWritable = ResourceKey.For("setup.backup.folder.not_writable");
    public static readonly ResourceKey FolderNotSaved = ResourceKey.For("setup.backup.folder.not_saved");
    public static readonly ResourceKey FolderNotUsable = ResourceKey.For("setup.backup.folder.not_usable");
    /// <summary>
    /// The schedule, history and restore rows each carry a label, hint and synonyms key. Schedule
    /// alone adds ScheduleValue, and history alone adds HistoryHintOldest.
    /// </summary>
    public static readonly ResourceKey ScheduleLabel = ResourceKey.For("setup.backup.schedule.label");
    public static readonly ResourceKey ScheduleHint = ResourceKey.For("setup.backup.schedule.hint");
    public static readonly ResourceKey ScheduleValue = ResourceKey.For("setup.backup.schedule.value");
    public static readonly ResourceKey ScheduleSynonyms = ResourceKey.For("setup.backup.schedule.synonyms");
    public static readonly ResourceKey HistoryLabel = ResourceKey.For("setup.backup.history.label");
    public static readonly ResourceKey HistoryHint = ResourceKey.For("setup.backup.history.hint");
    public static readonly ResourceKey HistoryHintOldest = ResourceKey.For("setup.backup.history.hint_oldest");
    public static readonly ResourceKey HistorySynonyms = ResourceKey.For("setup.backup.history.synonyms");
    public static readonly ResourceKey RestoreLabel = ResourceKey.For("setup.backup.restore.label");
    public static readonly ResourceKey RestoreHint = ResourceKey.For("setup.backup.restore.hint");
    public static readonly ResourceKey RestoreSynonyms = ResourceKey.For("setup.backup.restore.synonyms");
    // --- The health card ---
    public static readonly ResourceKey CardWhere = ResourceKey.For("setup.backup.card.where");
    public static readonly ResourceKey CardWhen = ResourceKey.For("setup.backup.card.when");
    // --- Each state's one sentence ---
    public static readonly ResourceKey HeadSafeLead = ResourceKey.For("setup.backup.head.safe.lead");
    public static readonly ResourceKey HeadNoneLead = ResourceKey.For("setup.backup.head.none.lead");
    public static readonly ResourceKey HeadUncheckedLead = ResourceKey.For("setup.backup.head.unchecked.lead");
    public static readonly ResourceKey HeadUncheckedText = ResourceKey.For("setup.backup.head.unchecked.text");
    public static readonly ResourceKey HeadRunningLead = ResourceKey.For("setup.backup.head.running.lead");
    public static readonly ResourceKey HeadRunningText = ResourceKey.For("setup.backup.head.running.text");
    public static readonly ResourceKey HeadFailedLead = ResourceKey.For("setup.backup.head.failed.lead");
    public static readonly ResourceKey HeadMissingText = ResourceKey.For("setup.backup.head.missing.text");
    public static readonly ResourceKey HeadFullText = ResourceKey.For("setup.backup.head.full.text");
    public static readonly ResourceKey HeadFailedText = ResourceKey.For("setup.backup.head.failed.text");
    /// <summary>
    /// LastGood and SinceSales each have a None variant. The first uses a "_none" suffix, and the
    /// second uses a "none" segment under "setup.backup.since.".
    /// </summary>
    public static readonly ResourceKey LastGood = ResourceKey.For("setup.backup.last_good");
    public static readonly ResourceKey LastGoodNone = ResourceKey.For("setup.backup.last_good_none");
    public static readonly ResourceKey SinceSales = ResourceKey.For("setup.backup.since.sales");
    public static readonly ResourceKey SinceNone = ResourceKey.For("setup.backup.since.none");
    public static readonly ResourceKey PicturesNote = ResourceKey.For("setup.backup.pictures_note");
    public static readonly ResourceKey TryAgain = ResourceKey.For("setup.backup.try_again");
    /// <summary>
    /// Three column keys, four pill keys and three trigger keys follow, each set sharing its own
    /// segment: "col.", "pill." and "trigger.".
    /// </summary>
    public static readonly ResourceKey ColWhen = ResourceKey.For("setup.backup.col.when");
    public static readonly ResourceKey ColSize = ResourceKey.For("setup.backup.col.size");
    public static readonly ResourceKey ColChecked = ResourceKey.For("setup.backup.col.checked");
    public static readonly ResourceKey PillChecked = ResourceKey.For("setup.backup.pill.checked");
    public static readonly ResourceKey PillUnchecked = ResourceKey.For("setup.backup.pill.unchecked");
    public static readonly ResourceKey PillFailed = ResourceKey.For("setup.backup.pill.failed");
    public static readonly ResourceKey PillRunning = ResourceKey.For("setup.backup.pill.running");
    public static readonly ResourceKey TriggerManual = ResourceKey.For("setup.backup.trigger.manual");
    public static readonly ResourceKey TriggerScheduled = ResourceKey.For("setup.backup.trigger.scheduled");
    public static readonly ResourceKey TriggerBeforeRestore = ResourceKey.For("setup.backup.trigger.before_restore");
    // --- Restore ---
    public static readonly ResourceKey StepChoose = ResourceKey.For("setup.backup.step.choose");
    public static readonly ResourceKey StepRestore = ResourceKey.For("setup.backup.step.restore");
    public static readonly ResourceKey StepDone = ResourceKey.For("setup.backup.step.done");
    public static readonly ResourceKey StepsName = ResourceKey.For("setup.backup.steps_name");
    public static readonly ResourceKey ChooseCaption = ResourceKey.For("setup.backup.choose.caption");
    public static readonly ResourceKey ChooseFile = ResourceKey.For("setup.backup.choose.file");
    public static readonly ResourceKey FileDialogTitle = ResourceKey.For("setup.backup.file.dialog_title");
    /// <summary>The dialog's filter name for its one file type.</summary>
    public static readonly ResourceKey FileFilter = ResourceKey.For("setup.backup.file.filter");
    public static readonly ResourceKey FileRowDetail = ResourceKey.For("setup.backup.file.row_detail");
    public static readonly ResourceKey ListEmpty = ResourceKey.For("setup.backup.list_empty");
    /// <summary>
    /// The inside group has a title, then none and reading keys, then five detail keys running from
    /// taken to products.
    /// </summary>
    public static readonly ResourceKey InsideTitle = ResourceKey.For("setup.backup.inside.title");
    public static readonly ResourceKey InsideNone = ResourceKey.For("setup.backup.inside.none");
    public static readonly ResourceKey InsideReading = ResourceKey.For("setup.backup.inside.reading");
    public static readonly ResourceKey InsideTaken = ResourceKey.For("setup.backup.inside.taken");
    public static readonly ResourceKey InsideNewestSale = ResourceKey.For("setup.backup.inside.newest_sale");
    public static readonly ResourceKey InsideSize = ResourceKey.For("setup.backup.inside.size");
    public static readonly ResourceKey InsideSales = ResourceKey.For("setup.backup.inside.sales");
    public static readonly ResourceKey InsideProducts = ResourceKey.For("setup.backup.inside.products");
    /// <summary>
    /// The lost group has a lead, two text variants (LostText and LostTextPlain) and LostNone.
    /// </summary>
    public static readonly ResourceKey LostLead = ResourceKey.For("setup.backup.lost.lead");
    public static readonly ResourceKey LostText = ResourceKey.For("setup.backup.lost.text");
    public static readonly ResourceKey LostTextPlain = ResourceKey.For("setup.backup.lost.text_plain");
    public static readonly ResourceKey LostNone = ResourceKey.For("setup.backup.lost.none");
    /// <summary>Only when the file was taken on another computer — the pictures are not in it.</summary>
    public static readonly ResourceKey OtherComputerLead = ResourceKey.For("setup.backup.other_computer.lead");
    public static readonly ResourceKey OtherComputerText = ResourceKey.For("setup.backup.other_computer.text");
    // --- The reason a file is refused ---
    public static readonly ResourceKey RefuseLead = ResourceKey.For("setup.backup.refuse.lead");
    public static readonly ResourceKey RefuseUnreadable = ResourceKey.For("setup.backup.refuse.unreadable");
    public static readonly ResourceKey RefuseNewer = ResourceKey.For("setup.backup.refuse.newer");
    public static readonly ResourceKey RefusePractice = ResourceKey.For("setup.backup.refuse.practice");
    public static readonly ResourceKey RefuseNotVerified = ResourceKey.For("setup.backup.refuse.not_verified");
    /// <summary>
    /// UseNewest and its hint sit directly under "setup.backup." with an underscore, outside the
    /// start segment that follows.
    /// </summary>
    public static readonly ResourceKey UseNewest = ResourceKey.For("setup.backup.use_newest");
    public static readonly ResourceKey UseNewestHint = ResourceKey.For("setup.backup.use_newest_hint");
    public static readonly ResourceKey StartLabel = ResourceKey.For("setup.backup.start.label");
    public static readonly ResourceKey StartHint = ResourceKey.For("setup.backup.start.hint");
    /// <summary>Printed when Start is pressed with nothing chosen.</summary>
    public static readonly ResourceKey StartNeedsChoice = ResourceKey.For("setup.backup.start.needs_choice");
    /// <summary>
    /// These confirm keys share field names with the purge confirmation in
    /// SetupBackupPurgeStringKeys. Their strings sit under "setup.backup.confirm." with dotted
    /// segments, so the two sets stay distinct only by class name and string.
    /// </summary>
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("setup.backup.confirm.title");
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("setup.backup.confirm.note");
    public static readonly ResourceKey ConfirmButton = ResourceKey.For("setup.backup.confirm.button");
    public static readonly ResourceKey ConfirmListHeading = ResourceKey.For("setup.backup.confirm.list_heading");
    public static readonly ResourceKey ConfirmGoneLead = ResourceKey.For("setup.backup.confirm.gone_lead");
    public static readonly ResourceKey ConfirmGoneText = ResourceKey.For("setup.backup.confirm.gone_text");
    /// <summary>Placeholder: 0 = how many saved changes are missing.</summary>
    public static readonly ResourceKey ConfirmGoneChanges = ResourceKey.For("setup.backup.confirm.gone_changes");
    /// <summary>
    /// After the gone pair and its changes variant come the safe and restart pairs, each again as
    /// separate Lead and Text fields.
    /// </summary>
    public static readonly ResourceKey ConfirmSafeLead = ResourceKey.For("setup.backup.confirm.safe_lead");
    public static readonly ResourceKey ConfirmSafeText = ResourceKey.For("setup.backup.confirm.safe_text");
    public static readonly ResourceKey ConfirmRestartLead = ResourceKey.For("setup.backup.confirm.restart_lead");
    public static readonly ResourceKey ConfirmRestartText = ResourceKey.For("setup.backup.confirm.restart_text");
    public static readonly ResourceKey ProgressLabel = ResourceKey.For("setup.backup.progress.label");
    public static readonly ResourceKey ProgressDetail = ResourceKey.For("setup.backup.progress.detail");
    public static readonly ResourceKey DoneHeadline = ResourceKey.For("setup.backup.done.headline");
    public static readonly ResourceKey DoneMessage = ResourceKey.For("setup.backup.done.message");
    /// <summary>
    /// TileSafety, TileSafetyText and TileSafetyDetail form a three-part tile, the only tile here
    /// with text and detail. TileSales and TileLost are single keys.
    /// </summary>
    public static readonly ResourceKey TileSafety = ResourceKey.For("setup.backup.tile.safety");
    /// <summary>Placeholder: 0 = when the safety copy was taken.</summary>
    public static readonly ResourceKey TileSafetyText = ResourceKey.For("setup.backup.tile.safety_text");
    public static readonly ResourceKey TileSafetyDetail = ResourceKey.For("setup.backup.tile.safety_detail");
    public static readonly ResourceKey TileSales = ResourceKey.For("setup.backup.tile.sales");
    public static readonly ResourceKey TileLost = ResourceKey.For("setup.backup.tile.lost");
    /// <summary>
    /// DoneLicence and DoneBack return to the "done." segment after the tile keys interrupt it.
    /// </summary>
    public static readonly ResourceKey DoneLicence = ResourceKey.For("setup.backup.done.licence");
    public static readonly ResourceKey DoneBack = ResourceKey.For("setup.backup.done.back");
    // --- Lite posture ---
    public static readonly ResourceKey LiteTitle = ResourceKey.For("setup.backup.lite.title");
    public static readonly ResourceKey LiteSubtitle = ResourceKey.For("setup.backup.lite.subtitle");
    public static readonly ResourceKey LiteLead = ResourceKey.For("setup.backup.lite.lead");
    public static readonly ResourceKey LiteText = ResourceKey.For("setup.backup.lite.text");
    public static readonly ResourceKey LiteCopyTitle = ResourceKey.For("setup.backup.lite.copy_title");
    /// <summary>
    /// LiteStep1 to LiteStep3 are separate fields, not an indexed list, so a fourth step needs a
    /// new field and a new string key.
    /// </summary>
    public static readonly ResourceKey LiteStep1 = ResourceKey.For("setup.backup.lite.step1");
    public static readonly ResourceKey LiteStep2 = ResourceKey.For("setup.backup.lite.step2");
    public static readonly ResourceKey LiteStep3 = ResourceKey.For("setup.backup.lite.step3");
    public static readonly ResourceKey LiteFolderName = ResourceKey.For("setup.backup.lite.folder_name");
    public static readonly ResourceKey LiteCopyButton = ResourceKey.For("setup.backup.lite.copy_button");
    public static readonly ResourceKey LiteCopied = ResourceKey.For("setup.backup.lite.copied");
    public static readonly ResourceKey LiteCopyFailed = ResourceKey.For("setup.backup.lite.copy_failed");
    public static readonly ResourceKey LiteWantTitle = ResourceKey.For("setup.backup.lite.want_title");
    public static readonly ResourceKey LiteWantText = ResourceKey.For("setup.backup.lite.want_text");
    public static readonly ResourceKey LiteContact = ResourceKey.For("setup.backup.lite.contact");
    public static readonly ResourceKey LiteNote = ResourceKey.For("setup.backup.lite.note");
}
