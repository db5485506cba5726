namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every resource-catalogue key the update card uses - the status card's own state, the
/// wording of the automatic-check - its three honest lines - and the disclosure's update
/// confirmation sheet and its progress and report screens.
/// </summary>
public static class UpdateStringKeys
{
    // The card itself - one fact about the update, never half a phrase each,
    // six states it can be in, and one short answer to
    // how current the copy on this device is.

    /// <summary>
    /// "Version {Version} installed {Installed}" - the whole of the "how current"
    /// answer: the installed product version and the date it arrived. No trailing
    /// word: everything around it is this string's own, so nothing can be stranded
    /// on another line.
    /// </summary>
    public static readonly ResourceKey Chip = ResourceKey.For("update.chip");

    /// <summary>The hover wording on that answer - the full version and date.</summary>
    public static readonly ResourceKey ChipTip = ResourceKey.For("update.chip_tip");

    /// <summary>"c. {Time}" - the short-date prefix of the last-checked time.</summary>
    public static readonly ResourceKey CardCheckedAt = ResourceKey.For("update.card.checked_at");

    /// <summary>"not checked yet" - the last-checked time before the first check.</summary>
    public static readonly ResourceKey CardNotChecked = ResourceKey.For("update.card.not_checked");

    /// <summary>"An update is ready" - the headline of the update-ready state.</summary>
    public static readonly ResourceKey ReadyTitle = ResourceKey.For("update.ready.title");

    /// <summary>"{Version}: {LeadLine}.{Detail} Installing takes {Minutes} minute…".</summary>
    public static readonly ResourceKey ReadySub = ResourceKey.For("update.ready.sub");

    /// <summary>The same sentence without the installing-time tail, shown once while that figure is still being worked out.</summary>
    public static readonly ResourceKey ReadySubNoSize = ResourceKey.For("update.ready.sub_no_size");

    /// <summary>"v{Version}" - the version pill on the ready card.</summary>
    public static readonly ResourceKey ReadyBadge = ResourceKey.For("update.ready.badge");

    /// <summary>"What's new" - the plain button into the ready state's what's-new sheet.</summary>
    public static readonly ResourceKey WhatsNew = ResourceKey.For("update.ready.whats_new");

    /// <summary>"Remind me tomorrow" - the ready state's secondary action.</summary>
    public static readonly ResourceKey Remind = ResourceKey.For("update.remind");

    /// <summary>"Skip {Version}" - declining one version on the offer screen; the next, later release is still offered.</summary>
    public static readonly ResourceKey Skip = ResourceKey.For("update.skip");

    /// <summary>"There is an update. Let it do its job over the lunch break so the counter stays fast." - the offer screen's plain recommendation of the off-peak install, and the hint that names what the small buttons there mean.</summary>
    public static readonly ResourceKey OfferHint = ResourceKey.For("update.offer_hint");

    /// <summary>"{Detail} to download." - the how-big clause of both card states' text.</summary>
    public static readonly ResourceKey Size = ResourceKey.For("update.size");

    /// <summary>"the latest version · {N} hours ago" - the up-to-date state's line.</summary>
    public static readonly ResourceKey UpToDateSub = ResourceKey.For("update.up_to_date_sub");

    /// <summary>"Updates are off" - the disabled state's headline.</summary>
    public static readonly ResourceKey AutoOffTitle = ResourceKey.For("update.auto_off.title");

    /// <summary>"Nothing is checked while this is off" - the disabled state's explanation.</summary>
    public static readonly ResourceKey AutoOffSub = ResourceKey.For("update.auto_off.sub");

    /// <summary>"Version {Version} · installed {Time}" - line 1 once an update has been installed.</summary>
    public static readonly ResourceKey Installed = ResourceKey.For("update.installed");

    /// <summary>"Check automatically" - line 2's caption.</summary>
    public static readonly ResourceKey AutoLabel = ResourceKey.For("update.auto.label");

    /// <summary>The toggle's own subtext: when a change takes effect, and that the owner can change it back.</summary>
    public static readonly ResourceKey AutoHint = ResourceKey.For("update.auto.hint");

    /// <summary>"This setting is changed from the computer, not from here" - the toggle's hover and automation text.</summary>
    public static readonly ResourceKey AutoNotSaved = ResourceKey.For("update.auto.not_saved");

    /// <summary>"every 12 hours" - the caption under "Check for updates" when the automatic check is on.</summary>
    public static readonly ResourceKey CheckLabel = ResourceKey.For("update.check.label");

    /// <summary>"last checked today at 09:40" - line 3's clause; date and time are filled separately, so the same key answers on a device set to "23.05.2026" or "May 23, 2026".</summary>
    public static readonly ResourceKey CheckLast = ResourceKey.For("update.check.last");

    /// <summary>"never checked" - line 3's clause before the first real check.</summary>
    public static readonly ResourceKey CheckNever = ResourceKey.For("update.check.never");

    /// <summary>"Ready to install · no Wi‑Fi needed" - the check state's badge once the copy is on the device, selling offline-ness.</summary>
    public static readonly ResourceKey CashierReady = ResourceKey.For("update.cashier_ready");

    /// <summary>"If you can't reach the update server, {Phone}, and this answered over the line." - the label's reach hint.</summary>
    public static readonly ResourceKey UnreachableHint = ResourceKey.For("update.unreachable_hint");

    /// <summary>The note shown while a sale is on screen.</summary>
    public static readonly ResourceKey SaleOnScreen = ResourceKey.For("update.sale_on_screen");

    // The update that did not start - its headline, the backup it needed, the
    // reason the backup could not be had, and the way on from there.

    public static readonly ResourceKey NotStartedTitle = ResourceKey.For("update.not_started.title");
    /// <summary>
    /// Each key string is what a catalogue is matched on. Renaming one leaves its translations
    /// orphaned and the new name untranslated in every language until retranslated.
    /// </summary>
    public static readonly ResourceKey NotStartedBackup = ResourceKey.For("update.not_started.backup");
    /// <summary>
    /// The four Reason keys are the alternative explanations for why the backup could not be taken.
    /// </summary>
    public static readonly ResourceKey ReasonFolder = ResourceKey.For("update.not_started.reason_folder");
    public static readonly ResourceKey ReasonNoRoom = ResourceKey.For("update.not_started.reason_no_room");
    public static readonly ResourceKey ReasonNotTaken = ResourceKey.For("update.not_started.reason_not_taken");
    public static readonly ResourceKey ReasonNotVerified = ResourceKey.For("update.not_started.reason_not_verified");
    public static readonly ResourceKey NotStartedDisk = ResourceKey.For("update.not_started.disk");
    public static readonly ResourceKey NotStartedStart = ResourceKey.For("update.not_started.start");

    // The update that was declined.

    public static readonly ResourceKey DeclinedTitle = ResourceKey.For("update.declined.title");
    /// <summary>
    /// The declined state has only a title and this body.
    /// </summary>
    public static readonly ResourceKey DeclinedBody = ResourceKey.For("update.declined.body");

    /// <summary>The action into the backup settings.</summary>
    public static readonly ResourceKey OpenBackupSettings = ResourceKey.For("update.open_backup_settings");

    /// <summary>The action that tries the update again.</summary>
    public static readonly ResourceKey TryAgain = ResourceKey.For("update.try_again");

    // The confirmation sheet every update must go through - a plain English
    // promise, three numbered steps, a reserved session consequence, and buttons
    // worded around what the app is about to do. Escape/Enter are
    // words, never symbols.

    /// <summary>"TalroVia will close now" - the sheet's honest headline.</summary>
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("update.confirm.title");

    /// <summary>"{Product} will close once, briefly, and restart itself on the new version – {Minutes} minute altogether." - the sheet's first paragraph, always with this promise as its own sentence.</summary>
    public static readonly ResourceKey ConfirmIntro = ResourceKey.For("update.confirm.intro");

    /// <summary>"A backup is taken first" - step 1's heading.</summary>
    public static readonly ResourceKey Step1Title = ResourceKey.For("update.confirm.step1.title");
    /// <summary>"A copy of your data is put somewhere safe before anything else happens. If that copy cannot be made, the update stops and changes nothing – you keep this version." - step 1's text.</summary>
    public static readonly ResourceKey Step1Text = ResourceKey.For("update.confirm.step1.text");

    /// <summary>"{Product} closes" - step 2's heading.</summary>
    public static readonly ResourceKey Step2Title = ResourceKey.For("update.confirm.step2.title");
    /// <summary>"The new version is put in place over the old one and starts again on its own, onto this same sale screen. This normally takes {Minutes} minute – a little longer, less than a minute worth over, on a quiet counter."</summary>
    public static readonly ResourceKey Step2Text = ResourceKey.For("update.confirm.step2.text");

    /// <summary>"If it does not start" - step 3's heading.</summary>
    public static readonly ResourceKey Step3Title = ResourceKey.For("update.confirm.step3.title");
    /// <summary>"{Product} restores the backup it took and puts this version back before starting it – the half-done new version and anything on it are thrown away, nothing half-applied remains, and you see exactly what was undone."</summary>
    public static readonly ResourceKey Step3Text = ResourceKey.For("update.confirm.step3.text");

    /// <summary>"Nothing open"</summary>
    public static readonly ResourceKey SessionLead = ResourceKey.For("update.confirm.session_lead");
    /// <summary>"there is no sale or return in progress right now. Anything already recorded in the cash drawer is not affected."</summary>
    public static readonly ResourceKey SessionText = ResourceKey.For("update.confirm.session_text");
    /// <summary>"a sale is half-finished – {Product} does not take those live, ever."</summary>
    public static readonly ResourceKey SessionTick = ResourceKey.For("update.confirm.session_tick");

    // The card's key hints read Escape and Enter - words, never the glyphs.
    public static readonly ResourceKey KeyEscape = ResourceKey.For("update.key.escape");
    /// <summary>
    /// Enter is paired with KeyEscape above, and both are spelled as words rather than glyphs.
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("update.key.enter");

    /// <summary>"Cancel"</summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("update.cancel");

    // The three things about to happen behind a progress bar - download, an
    // independent backup, close and restart - with button labels worded around
    // what is happening now, a Notes field for the lookup, and only what still
    // needs an answer showing actions.

    /// <summary>"Getting the update"</summary>
    public static readonly ResourceKey ProgressTitle = ResourceKey.For("update.progress.title");

    /// <summary>"Downloading the update"</summary>
    public static readonly ResourceKey DownloadTitle = ResourceKey.For("update.progress.download.title");
    /// <summary>"{SoFar} of {Total} · less than a minute left"</summary>
    public static readonly ResourceKey DownloadDetail = ResourceKey.For("update.progress.download.detail");
    /// <summary>"{SoFar} so far · {N} seconds" - before the download knows its own size, so there is no fraction or remainder to give and they are left out.</summary>
    public static readonly ResourceKey DownloadDetailNoSize = ResourceKey.For("update.progress.download.detail_no_size");
    /// <summary>"Downloaded"</summary>
    public static readonly ResourceKey DownloadDone = ResourceKey.For("update.progress.download.done");
    /// <summary>"{Size} · checked against the publisher's signature"</summary>
    public static readonly ResourceKey DownloadDoneDetail = ResourceKey.For("update.progress.download.done_detail");

    /// <summary>"Taking a backup first"</summary>
    public static readonly ResourceKey BackupTitle = ResourceKey.For("update.progress.backup.title");
    /// <summary>"Up to {N} seconds"</summary>
    public static readonly ResourceKey BackupTodo = ResourceKey.For("update.progress.backup.todo");
    /// <summary>"{N} seconds so far"</summary>
    public static readonly ResourceKey BackupNow = ResourceKey.For("update.progress.backup.now");
    /// <summary>"Backup taken"</summary>
    public static readonly ResourceKey BackupDone = ResourceKey.For("update.progress.backup.done");
    /// <summary>"{Reference} · {Size} · in the folder"</summary>
    public static readonly ResourceKey BackupDoneDetail = ResourceKey.For("update.progress.backup.done_detail");

    /// <summary>"Closing and restarting"</summary>
    public static readonly ResourceKey CloseTitle = ResourceKey.For("update.progress.close.title");
    /// <summary>"About {Minutes} minute"</summary>
    public static readonly ResourceKey CloseTodo = ResourceKey.For("update.progress.close.todo");
    /// <summary>"About {Minutes} minute so far"</summary>
    public static readonly ResourceKey CloseNow = ResourceKey.For("update.progress.close.now");

    /// <summary>The fixed note common to both card treatments.</summary>
    public static readonly ResourceKey NoteDownload = ResourceKey.For("update.progress.note_download");
    /// <summary>The fixed note once the copy is on the device.</summary>
    public static readonly ResourceKey NoteBackup = ResourceKey.For("update.progress.note_backup");
    /// <summary>Taken only when the install method is known to allow a close_app hook.</summary>
    public static readonly ResourceKey NoteClose = ResourceKey.For("update.progress.note_close");

    // The merged success/failure report - the same element in both states, a
    // numbered what-happened list, the backup path for the failure, and actions
    // worded around what happens next.

    /// <summary>"TalroVia v{Version}" - the report's own title, the same in both states.</summary>
    public static readonly ResourceKey ReportTitle = ResourceKey.For("update.report.title");

    /// <summary>"Updated" - the success state's headline.</summary>
    public static readonly ResourceKey ReportOk = ResourceKey.For("update.report.ok");

    /// <summary>"TalroVia v{Version} is running" - the success state's line.</summary>
    public static readonly ResourceKey ReportOkSub = ResourceKey.For("update.report.ok_sub");

    /// <summary>"Finishing up…" - what is shown in place of the report while the change's note is still being written.</summary>
    public static readonly ResourceKey ReportChecking = ResourceKey.For("update.report.checking");

    /// <summary>"seconds ago" - the other half of that line while there is no real check to compare against.</summary>
    public static readonly ResourceKey ReportCheckingSub = ResourceKey.For("update.report.checking_sub");

    /// <summary>"Update undone" - the failure state's headline.</summary>
    public static readonly ResourceKey ReportProblemTitle = ResourceKey.For("update.report.problem.title");
    /// <summary>"{Product} is put back exactly as it was – your copy taken before the update, the old version, and your data are all unchanged. Nothing half-applied remains, and you see what was undone."</summary>
    public static readonly  ResourceKey ReportProblemText = ResourceKey.For("update.report.problem.text");

    /// <summary>"Not updated – server not reached" - the unreachable state's headline.</summary>
    public static readonly ResourceKey ReportUncheckedTitle = ResourceKey.For("update.report.unchecked.title");

    /// <summary>"{Product} is untouched on the version running now: your data, your backups, and the counter itself are exactly as they were before this was tried" - the unreachable state's text. {Phone} is the seller's support number.</summary>
    public static readonly ResourceKey ReportUncheckedText = ResourceKey.For("update.report.unchecked.text");

    /// <summary>"No update to install" - the report's own honest answer when an automatic install finds nothing to do.</summary>
    public static readonly ResourceKey ReportNotInstalledTitle = ResourceKey.For("update.report.not_installed.title");

    /// <summary>"Some older copy of this device's data has arrived – one that the newest version on this computer is older than, and is not allowed to use. {Product} refuses, changes nothing, and left {Name} exactly as it was."</summary>
    public static readonly ResourceKey ReportNotInstalledText = ResourceKey.For("update.report.not_installed.text");

    /// <summary>"Contact support" - the failure state's first action, a plain phone-number button.</summary>
    public static readonly ResourceKey ContactSupport = ResourceKey.For("update.report.contact_support");

    /// <summary>"There is a copy to fall back on" - the failure state's second action.</summary>
    public static readonly ResourceKey OpenBackups = ResourceKey.For("update.report.open_backups");

    /// <summary>"Hide" - dismisses the report; for the failure state it is also re-derived as a plain idle state.</summary>
    public static readonly ResourceKey HideReport = ResourceKey.For("update.report.hide");

    /// <summary>"What's new" - the report's own action to open the same panel the ready state's now has, once this device is running a new enough version.</summary>
    public static readonly ResourceKey ReportWhatsNew = ResourceKey.For("update.report.whats_new");

    /// <summary>"Your backup is safe"</summary>
    public static readonly ResourceKey LineBackupOk = ResourceKey.For("update.report.line.backup.ok");

    /// <summary>"The copy your data is kept in was confirmed readable after it was made – it is what Restore in Backups goes back to."</summary>
    public static readonly ResourceKey LineBackupOkText = ResourceKey.For("update.report.line.backup.ok_text");

    /// <summary>"Your data is up to date"</summary>
    public static readonly ResourceKey LineMigrationsOk = ResourceKey.For("update.report.line.migrations.ok");

    /// <summary>"The books, inventory and settings have all been made to fit this version, in order and without damaging anything."</summary>
    public static readonly ResourceKey LineMigrationsOkText = ResourceKey.For("update.report.line.migrations.ok_text");

    /// <summary>"Checked against the test standard"</summary>
    public static readonly ResourceKey LineBooksOk = ResourceKey.For("update.report.line.books.ok");

    /// <summary>"The books still balance – the same totals the test standard is held to on every build."</summary>
    public static readonly ResourceKey LineBooksOkText = ResourceKey.For("update.report.line.books.ok_text");

    /// <summary>"The update is on this computer"</summary>
    public static readonly ResourceKey LineFileOk = ResourceKey.For("update.report.line.file.ok");

    /// <summary>"The new {Name} ({Size}) was checked against its own signature and checksum before it replaced the one running."</summary>
    public static readonly ResourceKey LineFileOkText = ResourceKey.For("update.report.line.file.ok_text");

    /// <summary>The step names of the success state's numbered list, which are bare words then - the column is given the room the key list and this one share.</summary>
    public static readonly ResourceKey NameBackup = ResourceKey.For("update.report.name.backup");
    /// <summary>
    /// Like NameBackup, these are bare step names for the success list's numbered column.
    /// </summary>
    public static readonly ResourceKey NameMigrations = ResourceKey.For("update.report.name.migrations");
    public static readonly ResourceKey NameBooks = ResourceKey.For("update.report.name.books");
    public static readonly ResourceKey NameFile = ResourceKey.For("update.report.name.file");

    /// <summary>"{Stage} failed before any permanent change was made" - the failure state's first line, filled with the step that actually stopped it.</summary>
    public static readonly ResourceKey LineProblem = ResourceKey.For("update.report.line.problem");

    /// <summary>"you stayed on the version you were running" - the failure state's line, when a backup or rolled-back migration means there is nothing to undo.</summary>
    public static readonly ResourceKey LineProblemText = ResourceKey.For("update.report.line.problem_text");

    /// <summary>"No update applied" - the unreachable state's opening line.</summary>
    public static readonly ResourceKey LineUnchecked = ResourceKey.For("update.report.line.unchecked");

    /// <summary>"your data and this version are the same as they were before the check" - the unreachable state's line.</summary>
    public static readonly ResourceKey LineUncheckedText = ResourceKey.For("update.report.line.unchecked_text");

    /// <summary>"An automatic check found nothing to install" - the not-installed state's line.</summary>
    public static readonly ResourceKey LineChecking = ResourceKey.For("update.report.line.checking");

    /// <summary>"The copy your data is kept in was confirmed readable after it was made, and is what Restore in Backups goes back to." - the not-installed state's line.</summary>
    public static readonly ResourceKey LineCheckingText = ResourceKey.For("update.report.line.checking_text");

    // The end-of-shift banner's own voice for an update the night shift has
    // left ready - problem-first, naming the task.

    /// <summary>"The update did not complete – {Problem}. Nothing will restart while a sale is being rung on the counter."</summary>
    public static readonly ResourceKey NoticeProblem = ResourceKey.For("update.notice.problem");

    /// <summary>"A night task did not complete – the computer could not be reached. Nothing will restart while a sale is being rung on the counter." - the same voice for this report's third and last state.</summary>
    public static readonly ResourceKey NoticeUnchecked = ResourceKey.For("update.notice.unchecked");

    /// <summary>"A night task did not complete – no update was installed, because some older copy of this device's data has arrived on this computer." - ditto.</summary>
    public static readonly ResourceKey NoticeNotInstalled = ResourceKey.For("update.notice.not_installed");
}
