namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Vocabulary shared by every page of the access flow.
/// </summary>
public static class AccessStringKeys
{
    /// <summary>
    /// Every page's back move, by one name — each page returns to the one before it.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("access.setup.back");

    /// <summary>
    /// The step strip's counter as one spoken line.
    /// </summary>
    public static readonly ResourceKey StepOf = ResourceKey.For("access.setup.step_of");

    /// <summary>
    /// The PIN field's name for a screen reader.
    /// </summary>
    public static readonly ResourceKey PinAccessible = ResourceKey.For("access.pin.accessible");

    /// <summary>
    /// Show and hide are two keys for one toggle, so its label states the action it will take next.
    /// </summary>
    public static readonly ResourceKey ShowPassword = ResourceKey.For("access.password.show");
    public static readonly ResourceKey HidePassword = ResourceKey.For("access.password.hide");

    /// <summary>
    /// Caps Lock, named on the boxes whose characters it would change.
    /// </summary>
    public static readonly ResourceKey CapsLockOn = ResourceKey.For("access.password.caps_lock");

    /// <summary>
    /// The code's copy control, by what it copies and then by whether it has.
    /// </summary>
    public static readonly ResourceKey CopyCode = ResourceKey.For("access.code.copy");
    /// <summary>
    /// The copy control's second state; the same pattern is used for the number's copy control
    /// below.
    /// </summary>
    public static readonly ResourceKey CodeCopied = ResourceKey.For("access.code.copied");

    /// <summary>
    /// The message button's action and the number's copy control.
    /// </summary>
    public static readonly ResourceKey MessageOnWhatsApp = ResourceKey.For("access.support.whatsapp");
    /// <summary>
    /// The number has the same pair of keys as the code: a copy action and its copied state.
    /// </summary>
    public static readonly ResourceKey CopyNumber = ResourceKey.For("access.support.copy_number");
    /// <summary>
    /// This is the copied state for the number, matching the code's copied key.
    /// </summary>
    public static readonly ResourceKey NumberCopied = ResourceKey.For("access.support.number_copied");

    /// <summary>
    /// This is the manual retry beside the automatic countdown that the next key captions.
    /// </summary>
    public static readonly ResourceKey TryNow = ResourceKey.For("access.retry.try_now");

    /// <summary>"Retrying in {0}" — the caption beside the countdown.</summary>
    public static readonly ResourceKey RetryingIn = ResourceKey.For("access.retry.retrying_in");

    /// <summary>
    /// The choose and clear keys are for picking a key and clearing the choice.
    /// </summary>
    public static readonly ResourceKey KeyChoose = ResourceKey.For("access.keys.choose");

    /// <summary>
    /// Clear sits with choose under "access.keys", so they are worded as one pair.
    /// </summary>
    public static readonly ResourceKey KeyClear = ResourceKey.For("access.keys.clear");

    /// <summary>"Sign in with Google" — the button.</summary>
    public static readonly ResourceKey SignInWithGoogle = ResourceKey.For("access.google.sign_in");

    /// <summary>Relative-time words — "X ago", "just now", "In X" — one set every surface states freshness with.</summary>
    public static readonly ResourceKey JustNow = ResourceKey.For("access.time.just_now");
    /// <summary>
    /// Minutes, hours and days each have their own "ago" key, so each unit carries its own wording.
    /// </summary>
    public static readonly ResourceKey MinutesAgo = ResourceKey.For("access.time.minutes_ago");
    public static readonly ResourceKey HoursAgo = ResourceKey.For("access.time.hours_ago");
    public static readonly ResourceKey DaysAgo = ResourceKey.For("access.time.days_ago");
    /// <summary>
    /// Days-left and days-hours-left are separate keys, so a remaining time can be stated with or
    /// without hours.
    /// </summary>
    public static readonly ResourceKey DaysLeft = ResourceKey.For("access.time.days_left");
    public static readonly ResourceKey DaysHoursLeft = ResourceKey.For("access.time.days_hours_left");
    /// <summary>
    /// The bare day and hour phrases let other lines build a time without an "ago" or "left"
    /// wording.
    /// </summary>
    public static readonly ResourceKey DaysPhrase = ResourceKey.For("access.time.days");
    public static readonly ResourceKey HoursPhrase = ResourceKey.For("access.time.hours");
    /// <summary>
    /// Today and tomorrow are worded separately rather than as a count of days.
    /// </summary>
    public static readonly ResourceKey EndsToday = ResourceKey.For("access.time.ends_today");
    public static readonly ResourceKey EndsTomorrow = ResourceKey.For("access.time.ends_tomorrow");
    /// <summary>
    /// This key combines a date and a time into one line.
    /// </summary>
    public static readonly ResourceKey DateAtTime = ResourceKey.For("access.time.date_at_time");

    // --- The toolbar's status (Shell) ---------------------------------------------

    public static readonly ResourceKey TrialDaysLeft = ResourceKey.For("shell.status.trial.days_left");
    /// <summary>
    /// These sit under "shell.status", apart from the welcome page's trial wordings, so the toolbar
    /// and welcome page can word the trial differently.
    /// </summary>
    public static readonly ResourceKey TrialEndsToday = ResourceKey.For("shell.status.trial.ends_today");
    public static readonly ResourceKey TrialEndsTomorrow = ResourceKey.For("shell.status.trial.ends_tomorrow");
    /// <summary>
    /// The trial-ended and licence-inactive states have their own keys, separate from the counting
    /// ones.
    /// </summary>
    public static readonly ResourceKey TrialEnded = ResourceKey.For("shell.status.trial.ended");
    /// <summary>
    /// This notice sits under "shell.sales_only", apart from the status keys.
    /// </summary>
    public static readonly ResourceKey SalesOnlyNotice = ResourceKey.For("shell.sales_only.notice");
    /// <summary>
    /// The inactive licence is stated separately from the trial's end.
    /// </summary>
    public static readonly ResourceKey LicenceInactive = ResourceKey.For("shell.status.licence.inactive");

    /// <summary>The toolbar's plain line for a shopkeeper's other computer.</summary>
    public static readonly ResourceKey ConfirmComputer = ResourceKey.For("shell.status.confirm_computer");

    // --- Locked-tab tooltips -------------------------------------------------------
    public static readonly ResourceKey LockedReturns = ResourceKey.For("access.locked.returns");
    /// <summary>
    /// Each locked tab has its own tooltip key, so each one can say what is locked.
    /// </summary>
    public static readonly ResourceKey LockedExchanges = ResourceKey.For("access.locked.exchanges");
    public static readonly ResourceKey LockedReprint = ResourceKey.For("access.locked.reprint");
    public static readonly ResourceKey LockedVoid = ResourceKey.For("access.locked.void");
    public static readonly ResourceKey LockedSaleHistory = ResourceKey.For("access.locked.sale_history");
    public static readonly ResourceKey LockedCashMovement = ResourceKey.For("access.locked.cash_movement");
    /// <summary>
    /// Opening the drawer has its own locked key, apart from cash movement.
    /// </summary>
    public static readonly ResourceKey LockedOpenDrawer = ResourceKey.For("access.locked.open_drawer");
    /// <summary>
    /// Adding a product is locked separately from the sale-side tabs.
    /// </summary>
    public static readonly ResourceKey LockedAddProduct = ResourceKey.For("access.locked.add_product");

    // --- Activation, from the toolbar status ---------------------------------------

    public static readonly ResourceKey ActivateTitle = ResourceKey.For("access.activate.title");
    /// <summary>
    /// The dialog's statuses repeat the toolbar's states under "access.activate", so the dialog can
    /// word them at more length.
    /// </summary>
    public static readonly ResourceKey ActivateDaysLeft = ResourceKey.For("access.activate.status.days_left");
    public static readonly ResourceKey ActivateEndsToday = ResourceKey.For("access.activate.status.ends_today");
    public static readonly ResourceKey ActivateEnded = ResourceKey.For("access.activate.status.ended");
    public static readonly ResourceKey ActivateInactive = ResourceKey.For("access.activate.status.inactive");
    /// <summary>
    /// The line and the check actions sit between the statuses and the answers.
    /// </summary>
    public static readonly ResourceKey ActivateLine = ResourceKey.For("access.activate.line");
    public static readonly ResourceKey ActivateCheckNow = ResourceKey.For("access.activate.check_now");
    /// <summary>
    /// Checking is the in-progress wording shown between the check action and an answer.
    /// </summary>
    public static readonly ResourceKey ActivateChecking = ResourceKey.For("access.activate.checking");

    /// <summary>
    /// The four answer keys are separate outcomes of a check, one shown each time.
    /// </summary>
    public static readonly ResourceKey ActivateActivated = ResourceKey.For("access.activate.answer.activated");
    public static readonly ResourceKey ActivateNotYet = ResourceKey.For("access.activate.answer.not_yet");
    /// <summary>
    /// Unreachable and server error are worded apart, so a failed request and a failed answer read
    /// differently.
    /// </summary>
    public static readonly ResourceKey ActivateUnreachable = ResourceKey.For("access.activate.answer.unreachable");
    public static readonly ResourceKey ActivateServerError = ResourceKey.For("access.activate.answer.server_error");

    /// <summary>
    /// This message key is for the dialog's message button.
    /// </summary>
    public static readonly ResourceKey ActivateMessage = ResourceKey.For("access.activate.message");
    /// <summary>
    /// This is the dialog's close action.
    /// </summary>
    public static readonly ResourceKey ActivateClose = ResourceKey.For("access.activate.close");

    /// <summary>The toolbar's edition statuses, and what their dialog offers.</summary>
    public static readonly ResourceKey ActivateWrongEdition = ResourceKey.For("access.activate.status.wrong_edition");
    /// <summary>
    /// Higher and lower are separate keys for the two ways an edition can differ.
    /// </summary>
    public static readonly ResourceKey ActivateEditionHigher = ResourceKey.For("access.activate.status.edition_higher");
    public static readonly ResourceKey ActivateEditionLower = ResourceKey.For("access.activate.status.edition_lower");
    /// <summary>
    /// The change line and the edition message are used in place of the plain line and message when
    /// the edition differs.
    /// </summary>
    public static readonly ResourceKey ActivateLineChange = ResourceKey.For("access.activate.line_change");
    /// <summary>
    /// This is the edition twin of the plain message key above.
    /// </summary>
    public static readonly ResourceKey ActivateMessageEdition = ResourceKey.For("access.activate.message_edition");
    /// <summary>
    /// The update-required status has a dialog key here and a toolbar key below.
    /// </summary>
    public static readonly ResourceKey ActivateUpdateRequired = ResourceKey.For("access.activate.status.update_required");
    /// <summary>
    /// This sits under "shell.status" like the other toolbar states.
    /// </summary>
    public static readonly ResourceKey LicenceUpdateRequired = ResourceKey.For("shell.status.licence.update");

    /// <summary>
    /// Back Office is locked with the same "access.locked" prefix as the tab tooltips above.
    /// </summary>
    public static readonly ResourceKey LockedBackOffice = ResourceKey.For("access.locked.back_office");
}
