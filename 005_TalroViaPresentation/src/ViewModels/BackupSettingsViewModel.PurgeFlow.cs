/*
 * Drives the history clean-up from the chosen day to the finished delete. CountAsync asks the
 * preview operation what lies before that day and stores the count together with the day it was
 * taken for. BeginPurgeConfirm opens the shared confirmation dialog, which runs RunPurgeAsync when
 * confirmed. A success goes through FinishPurged to the result card, and FinishPurgeResult returns
 * to the empty picker. The steps share counting, purging, countTicket, the stored count and the
 * dialog fields; Delete is only armed by a count for the day now chosen, so a count must come
 * before a confirmation. EndPurgeStep wipes all of it when the page leaves its step.
 */
namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Backup;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Input;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

/// <summary>Count and confirm half of the history clean-up: the preview count, the typed-word and
/// password confirmation, and the result.</summary>
public sealed partial class BackupSettingsViewModel
{
    /// <summary>Counts what lies before the chosen day — preview only, nothing changes.</summary>
    public async Task CountAsync(CancellationToken cancellationToken = default)
    {
        // CanCount already demands the offered tab, a chosen day and nothing in flight; the
        // preview operation and the clock are checked again here so the calls below never meet a
        // null. Any failed guard returns without a notice.
        if (!this.CanCount || this.keepFrom is not { } day || this.previewPurge is null || this.today is null)
        {
            return;
        }

        // Only a day before today can be counted.
        if (day >= this.today())
        {
            // The refusal shows as a page notice and no count is taken; whatever count was
            // standing is left as it was.
            this.purgeNoticeKey = SetupBackupPurgeStringKeys.RefusedDay;
            this.NotifyPurgeState();
            return;
        }

        // The actor is read once, on the calling thread, before any work goes off it. With no
        // actor the count is refused with the permission words and the operation is never called.
        UserActor? by = this.actor();
        if (by is null)
        {
            this.purgeNoticeKey = SetupBackupPurgeStringKeys.RefusedPermission;
            this.NotifyPurgeState();

            return;
        }

        // Each count takes a fresh ticket, and EndPurgeStep also advances it, so only the newest
        // count may write its result. Example: a count starts with ticket 4 and the operator
        // leaves the tab, which makes it 5; when the read finishes, 4 ≠ 5 and the result, any
        // error and the counting flag are all left alone.
        int ticket = ++this.countTicket;
        this.counting = true;
        this.purgeNoticeKey = null;
        // The old count is dropped before the read, so HasCounts, HasNothing, the block flags and
        // CanDelete all go false while counting; Delete cannot be armed by a count that is being
        // replaced.
        this.counted = null;
        this.countedFor = null;
        this.selectedTotal = 0;
        this.countRows = [];
        this.NotifyPurgeState();
        try
        {
            // The preview runs on a thread-pool thread; ConfigureAwait(true) brings the rest of
            // the method back to the captured context, where the fields and notifications below
            // are written.
            GuardedOutcome<HistoryPurgePreview> result = await Task.Run(
                () => this.previewPurge.InvokeAsync(by, new PreviewHistoryPurgeRequest(day), cancellationToken),
                cancellationToken).ConfigureAwait(true);

            // A stale count returns here; the finally block below makes the same ticket check, so
            // it leaves counting and notifications to the newer step.
            if (ticket != this.countTicket)
            {
                return;
            }

            // Only an executed preview is stored; countedFor ties it to this day, which is what
            // StandingCount compares with the picker.
            if (result.Verdict == GuardVerdict.Executed)
            {
                this.counted = result.Result;
                this.countedFor = day;
                this.ResolvePurgeCounts();
            }
            else
            {
                // A licence lock gets its own words; any other guard verdict is shown as a
                // permission refusal.
                this.purgeNoticeKey = result.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice : SetupBackupPurgeStringKeys.RefusedPermission;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes the count-failed notice. Cancellation is
            // not caught and reaches the caller, but the finally block still ends the counting
            // state.
            if (ticket == this.countTicket)
            {
                this.purgeNoticeKey = SetupBackupPurgeStringKeys.CountFailed;
            }
        }
        finally
        {
            if (ticket == this.countTicket)
            {
                // Counting ends on every path that still holds the newest ticket, including
                // exceptions.
                this.counting = false;
                this.NotifyPurgeState();
            }
        }
    }

    /// <summary>Takes a backup, then counts again.</summary>
    public async Task TakeBackupForPurgeAsync(CancellationToken cancellationToken = default)
    {
        // The backup goes through the same TakeAsync as the backup tab, which shows its own
        // refusals; the count below runs whatever the backup's outcome.
        await this.TakeAsync(cancellationToken).ConfigureAwait(true);
        // running has just changed, and CanCount, CanDelete and CanTake read it, so the purge
        // state is raised before the count starts.
        this.NotifyPurgeState();
        // The fresh count re-reads whether a recent verified backup exists, which is what hides or
        // shows the backup block.
        await this.CountAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Opens the delete confirmation dialog for the current count: the typed word "DELETE" and
    /// the operator's password arm it, and the consequence lines carry the counted total.</summary>
    public void BeginPurgeConfirm()
    {
        // CanDelete implies a count taken for the chosen day, no block and a non-zero total;
        // countedFor is that day and is what the delete will use.
        if (!this.CanDelete || this.countedFor is not { } day || this.purgeHistory is null)
        {
            return;
        }

        // The total is taken now, so the dialog's words match the count the operator saw, even if
        // the fields change later.
        long total = this.selectedTotal;
        // The variable is declared first so the confirm callback can refer to the dialog it
        // belongs to and read its typed word when it runs.
        ConsequenceDialogViewModel? dialog = null;
        // The arming check reads confirmPassword each time it is asked, so SetConfirmPassword
        // calls Recheck on every change; cancelling goes through CancelRestoreConfirm, the same
        // close path as the restore dialog.
        dialog = new ConsequenceDialogViewModel(
            this.Localiser,
            new ConsequenceDialogContent(
                this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmTitle, this.DayArgument(day)),
                this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmNote),
                this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmButton),
                null,
                null,
                "DELETE",
                true,
                () => this.confirmPassword.Length > 0,
                this.Localiser.Text(SetupBackupPurgeStringKeys.NeedsPassword)),
            () => this.RunPurgeAsync(day, dialog!),
            this.CancelRestoreConfirm);
        this.confirm = dialog;
        // confirmIsPurge marks the shared dialog as the clean-up one; it drives the password field
        // and the purge dialog flags.
        this.confirmIsPurge = true;
        // The password field starts empty on every open, so nothing typed for an earlier dialog
        // can arm this one.
        this.confirmPassword = string.Empty;
        this.dialogMessageKey = null;
        this.ConfirmListHeading = this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmListHeading);
        Dictionary<string, string> arguments = this.DayArgument(day);
        // Plural needs an int, so the count is clamped for choosing the plural form only; the
        // number shown comes from the formatter with the full long. Example: 3,000,000,000 rows
        // pick the form for int.MaxValue but still show 3,000,000,000.
        arguments["count"] = this.formatter.Count(total);
        this.ConfirmItems =
        [
            new DoDontItem(
                this.Localiser.Plural(SetupBackupPurgeStringKeys.ConfirmGoneText, (int)Math.Min(int.MaxValue, total), arguments),
                this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmGoneLead)),
            new DoDontItem(this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmReportsText),
                           this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmReportsLead)),
            new DoDontItem(this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmBalancesText),
                           this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmBalancesLead)),
            new DoDontItem(this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmDutyText),
                           this.Localiser.Text(SetupBackupPurgeStringKeys.ConfirmDutyLead)),
        ];
        // The dialog, its items and its heading are all new, so each bound property is raised.
        this.NotifyPurgeDialog();
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
        this.Notify(nameof(this.ConfirmItems));
        this.Notify(nameof(this.ConfirmListHeading));
    }

    private void SetConfirmPassword(string value)
    {
        // A null value is stored as empty, so the field is never null; an equal value returns
        // early without a notification or a recheck.
        string normalized = value ?? string.Empty;
        if (string.Equals(this.confirmPassword, normalized, StringComparison.Ordinal))
        {
            return;
        }

        this.confirmPassword = normalized;
        this.Notify(nameof(ConfirmPassword));

        // The open dialog re-reads its arming condition.
        this.confirm?.Recheck();
    }

    /// <summary>
    /// Runs on each dialog close and on a purge success; it goes through SetConfirmPassword so the
    /// bound field and the dialog's arming both see the empty password.
    /// </summary>
    private void ClearPurgeDialogState()
    {
        this.confirmIsPurge = false;
        this.dialogMessageKey = null;
        this.SetConfirmPassword(string.Empty);
        this.NotifyPurgeDialog();
    }

    /// <summary>
    /// The dialog flags are computed from confirmIsPurge, purging and dialogMessageKey, so each
    /// change to those is followed by this call.
    /// </summary>
    private void NotifyPurgeDialog()
    {
        this.Notify(nameof(this.IsPurgeConfirm));
        this.Notify(nameof(this.ShowPasswordField));
        this.Notify(nameof(this.ShowConfirmItems));
        this.Notify(nameof(this.PurgeDialogMessage));
        this.Notify("HasPurgeDialogMessage");
        this.Notify(nameof(this.IsPurging));
    }

    /// <summary>Runs the delete confirmed in the dialog. A wrong word or password stays on the dialog;
    /// any other refusal closes it, shows the reason on the page and, unless the delete failed, counts again.</summary>
    private async Task RunPurgeAsync(DateOnly day, ConsequenceDialogViewModel dialog)
    {
        // A second confirm while a delete is in flight, or a page built without the operation,
        // does nothing.
        if (this.purgeHistory is null || this.purging)
        {
            return;
        }

        // A message from an earlier attempt is cleared before this one starts.
        this.dialogMessageKey = null;
        this.NotifyPurgeDialog();
        UserActor? who = this.actor();
        if (who is null)
        {
            // With no actor the dialog stays open with the permission words and nothing is
            // deleted.
            this.dialogMessageKey = SetupBackupPurgeStringKeys.RefusedPermission;
            this.NotifyPurgeDialog();
            return;
        }

        // The typed word is read from the dialog at the moment of confirming.
        string typed = dialog.TypedWord;
        // The password is copied to a char array and the bound field emptied before the call; the
        // copy is handed to the request and wiped in the finally block below.
        char[] secret = this.confirmPassword.ToCharArray();
        this.SetConfirmPassword(string.Empty);
        // The progress bar is reset to zero before the delete starts.
        this.Progress.Report(0, 0);
        // While purging, the password field and confirmation items are hidden, Cancel is ignored
        // and the page reports an operation running.
        this.purging = true;
        this.NotifyPurgeState();
        this.NotifyPurgeDialog();
        GuardedOutcome<PurgeHistoryOutcome> result;
        try
        {
            // The delete runs on a thread-pool thread with no cancellation token; the result comes
            // back on the captured context.
            result = await Task.Run(
                () => this.purgeHistory.InvokeAsync(who, new PurgeHistoryRequest(day, typed, secret))).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // An unexpected failure: the page leaves its running state and says so in the dialog.
            this.purging = false;
            // The dialog stays open with the unexpected-failure words, so the operator can cancel
            // or try again.
            this.dialogMessageKey = SetupBackupPurgeStringKeys.RefusedUnexpected;
            this.NotifyPurgeState();
            this.NotifyPurgeDialog();
            return;
        }
        finally
        {
            // The password copy is cleared on every path.
            Array.Clear(secret);
        }

        // Purging ends before any result branch, so every path below leaves the running state.
        this.purging = false;
        if (result.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal stays on the dialog, with the licence-lock or permission words.
            this.dialogMessageKey = result.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice : SetupBackupPurgeStringKeys.RefusedPermission;
            this.NotifyPurgeState();
            this.NotifyPurgeDialog();
            return;
        }

        // An executed verdict carries a result, which the code takes as given.
        PurgeHistoryOutcome outcome = result.Result!;
        // Only a purged outcome reaches the result card.
        if (outcome.Purged)
        {
            this.FinishPurged(day, outcome);
            return;
        }

        // The key is found once and used either beside the field or on the page.
        ResourceKey refused = RefusalKey(outcome.Verdict);

        // A wrong word or password: stay on the dialog with the message beside the field.
        if (outcome.Verdict is HistoryPurgeVerdict.NotConfirmed or HistoryPurgeVerdict.WrongPassword)
        {
            // The dialog stays open so the operator can retype the word or the password.
            this.dialogMessageKey = refused;
            this.NotifyPurgeState();
            this.NotifyPurgeDialog();
            return;
        }

        // Any other refusal closes the dialog and shows the reason on the page.
        this.confirm = null;
        // Closing the dialog also clears the purge flag and the password field.
        this.ClearPurgeDialogState();
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
        this.purgeNoticeKey = refused;
        this.NotifyPurgeState();
        // A failed delete keeps its notice with no new count. Any other refusal counts again so
        // the page's blocks match the store. Example: TillOpen sets the till words, the new count
        // reports TillIsOpen and shows its block, then the till words are put back.
        if (outcome.Verdict != HistoryPurgeVerdict.Failed)
        {
            // Count again, then keep the refusal's own words.
            await this.CountAsync().ConfigureAwait(true);
            // CountAsync clears purgeNoticeKey when it starts and may set its own notice, so the
            // refusal's key is written again after it.
            this.purgeNoticeKey = refused;
            this.NotifyPurgeState();
        }
    }

    /// <summary>
    /// Maps each refusal to its page or dialog words; Failed and any verdict not listed get the
    /// failed words.
    /// </summary>
    private static ResourceKey RefusalKey(HistoryPurgeVerdict verdict) => verdict switch
    {
        HistoryPurgeVerdict.NotConfirmed => SetupBackupPurgeStringKeys.RefusedWord,
        HistoryPurgeVerdict.WrongPassword => SetupBackupPurgeStringKeys.RefusedPassword,
        HistoryPurgeVerdict.SelectedNothing => SetupBackupPurgeStringKeys.RefusedDay,
        HistoryPurgeVerdict.NoBackupFolder => SetupBackupPurgeStringKeys.RefusedBackup,
        HistoryPurgeVerdict.OtherComputers => SetupBackupPurgeStringKeys.RefusedOthers,
        HistoryPurgeVerdict.TillOpen => SetupBackupPurgeStringKeys.RefusedTill,
        _ => SetupBackupPurgeStringKeys.RefusedFailed,
    };

    /// <summary>
    /// Sums the outcome's counts by prefix and ignores other keys. Example: deleted.sale = 120,
    /// deleted.stock_move = 30 and opening.stock = 4 give 150 deleted and 4 opening.
    /// </summary>
    private void FinishPurged(DateOnly day, PurgeHistoryOutcome result)
    {
        long deleted = 0;
        long opening = 0;
        foreach (KeyValuePair<string, long> count in result.Counts)
        {
            if (count.Key.StartsWith("deleted.", StringComparison.Ordinal))
            {
                deleted += count.Value;
            }
            else if (count.Key.StartsWith("opening.", StringComparison.Ordinal))
            {
                opening += count.Value;
            }
        }

        this.purgeDone = new PurgeDone(day, deleted, opening);
        // The fields are written directly rather than through PurgeKeepFrom, so the setter's early
        // return and recount are skipped; ResolvePurge below rebuilds the count texts and the
        // result card.
        this.keepFrom = null;
        this.counted = null;
        this.countedFor = null;
        this.selectedTotal = 0;
        this.countRows = [];
        this.purgeNoticeKey = null;
        // The dialog is closed without CancelRestoreConfirm, whose purge check would no longer
        // apply here but whose notifications are raised below.
        this.confirm = null;
        this.ClearPurgeDialogState();
        this.ResolvePurge();

        // The after-purge callback runs once the page state is reset and before the toast.
        this.afterPurge?.Invoke();

        // The toast is shown only when a notifier was given.
        this.notifier?.Info(this.Localiser.Text(SetupBackupPurgeStringKeys.Toast));
        // keepFrom was set to null directly, so the picker is told here.
        this.Notify(nameof(this.PurgeKeepFrom));
        this.Notify(nameof(this.Confirm));
        this.NotifyConfirmOpen();
        this.NotifyPurgeState();
    }

    /// <summary>Closes the result card and returns to the empty picker.</summary>
    public void FinishPurgeResult()
    {
        // Clearing purgeDone hides the card; ResolvePurge leaves the old message and tiles in
        // place but HasPurgeResult is then false.
        this.purgeDone = null;
        this.ResolvePurge();
        this.NotifyPurgeState();
    }

    /// <summary>
    /// Re-reads every clean-up text in the current language; it runs from Resolve, after a delete
    /// and when the result card closes.
    /// </summary>
    private void ResolvePurge()
    {
        this.PurgeCardTitle = this.Localiser.Text(SetupBackupPurgeStringKeys.CardTitle);
        this.PurgeIntro = this.Localiser.Text(SetupBackupPurgeStringKeys.Intro);
        this.KeepFromLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.KeepFromLabel);
        this.KeepFromHint = this.Localiser.Text(SetupBackupPurgeStringKeys.KeepFromHint);
        this.PurgeCalendarLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.CalendarLabel);
        this.CountLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.CountButton);
        this.CountingLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.Counting);
        this.DeleteLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.DeleteButton);
        this.KeptNote = this.Localiser.Text(SetupBackupPurgeStringKeys.KeptNote);
        this.NothingLead = this.Localiser.Text(SetupBackupPurgeStringKeys.NothingLead);
        this.PurgeBackupLead = this.Localiser.Text(SetupBackupPurgeStringKeys.BackupLead);
        this.PurgeBackupText = this.Localiser.Text(SetupBackupPurgeStringKeys.BackupText);
        this.PurgeOthersLead = this.Localiser.Text(SetupBackupPurgeStringKeys.OthersLead);
        this.PurgeOthersText = this.Localiser.Text(SetupBackupPurgeStringKeys.OthersText);
        this.PurgeTillLead = this.Localiser.Text(SetupBackupPurgeStringKeys.TillLead);
        this.PurgeTillText = this.Localiser.Text(SetupBackupPurgeStringKeys.TillText);
        this.PurgePasswordLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.PasswordLabel);
        this.ShowPasswordLabel = this.Localiser.Text(AccessStringKeys.ShowPassword);
        this.HidePasswordLabel = this.Localiser.Text(AccessStringKeys.HidePassword);
        this.CapsLockText = this.Localiser.Text(AccessStringKeys.CapsLockOn);
        this.PurgeProgressLabel = this.Localiser.Text(SetupBackupPurgeStringKeys.ProgressLabel);
        this.PurgeProgressDetail = this.Localiser.Text(SetupBackupPurgeStringKeys.ProgressDetail);
        this.PurgeDoneHeadline = this.Localiser.Text(SetupBackupPurgeStringKeys.DoneHeadline);
        this.PurgeDoneButton = this.Localiser.Text(SetupBackupPurgeStringKeys.DoneButton);

        // The picker allows no day after today when a clock is known.
        this.PurgeDateRule = this.today is null
            ? new DateRule(this.formatter.Profile)
            : new DateRule(this.formatter.Profile, null, this.today());
        // The count rows and headings are worded again from the stored count; no store read
        // happens.
        this.ResolvePurgeCounts();

        // The result texts are only rebuilt while a finished delete is shown.
        if (this.purgeDone is { } done)
        {
            this.PurgeDoneMessage = this.Localiser.Text(
                SetupBackupPurgeStringKeys.DoneMessage, this.DayArgument(done.Day));
            this.PurgeDoneTiles =
            [
                new ResultTile(this.Localiser.Text(SetupBackupPurgeStringKeys.TileDeleted),
                               this.formatter.Count(done.Deleted), Tone: StatTone.Neutral),
                new ResultTile(this.Localiser.Text(SetupBackupPurgeStringKeys.TileOpening),
                               this.formatter.Count(done.Opening), Tone: StatTone.Neutral),
                new ResultTile(this.Localiser.Text(SetupBackupPurgeStringKeys.TileKeptFrom),
                               this.formatter.BusinessDate(done.Day), Tone: StatTone.Neutral),
            ];
        }
    }

    /// <summary>
    /// Leaving the page's step does nothing while a delete runs, so its state and dialog survive
    /// until it ends.
    /// </summary>
    private void EndPurgeStep()
    {
        if (this.purging)
        {
            return;
        }

        // Advancing the ticket makes any in-flight count drop its result, and counting is cleared
        // here because that count will no longer do it.
        this.countTicket++;
        this.counting = false;
        this.keepFrom = null;
        this.counted = null;
        this.countedFor = null;
        this.selectedTotal = 0;
        this.countRows = [];
        this.purgeNoticeKey = null;
        this.purgeDone = null;
        // The shared dialog is only closed when it is the clean-up one.
        if (this.confirmIsPurge)
        {
            this.confirm = null;
            this.Notify(nameof(this.Confirm));
            this.NotifyConfirmOpen();
        }

        // The dialog fields are reset even when the restore dialog was open; that dialog is closed
        // earlier by EndInPageStep.
        this.ClearPurgeDialogState();
        this.NotifyPurgeState();
        this.Notify(nameof(this.PurgeKeepFrom));
    }

    /// <summary>
    /// All purge-facing properties are computed from the fields, so they are raised together after
    /// any change; CanTake is here because a backup can be taken from this tab.
    /// </summary>
    private void NotifyPurgeState()
    {
        this.Notify(nameof(this.CanCount));
        this.Notify(nameof(this.CanDelete));
        this.Notify(nameof(this.DeleteReason));
        this.Notify(nameof(this.IsCounting));
        this.Notify(nameof(this.IsPurging));
        this.Notify(nameof(this.PurgeNotice));
        this.Notify("HasPurgeNotice");
        this.Notify(nameof(this.HasCounts));
        this.Notify(nameof(this.PurgeCountRows));
        this.Notify(nameof(this.CountHeadingText));
        this.Notify(nameof(this.HasNothing));
        this.Notify(nameof(this.NothingText));
        this.Notify(nameof(this.ShowPurgeBackupBlock));
        this.Notify(nameof(this.ShowPurgeOthersBlock));
        this.Notify(nameof(this.ShowPurgeTillBlock));
        this.Notify(nameof(this.HasPurgeResult));
        this.Notify(nameof(this.PurgeDoneMessage));
        this.Notify(nameof(this.PurgeDoneTiles));
        this.Notify(nameof(this.CanTake));
    }
}
