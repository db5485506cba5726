using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One person's page in the back office: their details and, when they have one, their register access. Nothing behind it changes
/// until <see cref="SaveAsync"/> or one of the dialogs succeeds, and <see cref="Take"/> replaces the record it shows.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffMembers)]
public sealed partial class StaffMemberViewModel : LocalisedViewModel {
    private readonly StaffMembersServices services;
    private readonly Action<string> changed;
    private readonly bool writeAllowed;
    private readonly bool mayHandOver;
    private readonly Guid actingUid;

    private StaffMemberFile file;
    private string name = string.Empty;
    private string phone = string.Empty;
    private string jobTitle = string.Empty;
    private string note = string.Empty;
    private DateOnly? joinedOn;
    private StaffRoleChoice? selectedRole;
    private bool canSignIn;
    private bool givingAccess;
    private string error = string.Empty;

    /// <summary>The month so far, read by <see cref="LoadFiguresAsync"/> and only for someone with access. Null until it arrives, and
    /// when the read failed.</summary>
    private StaffMonthFigures? figures;
    private bool busy;
    private string nameMessage = string.Empty;

    /// <summary>The hand-over dialog that is open right now, if any.</summary>
    private StaffHandOverMode? handOver;
    private string pin = string.Empty;
    private string pinAgain = string.Empty;
    private string password = string.Empty;
    private string passwordAgain = string.Empty;
    private string handOverError = string.Empty;
    private bool isArchiveOpen;
    private string why = string.Empty;
    private string archiveError = string.Empty;

    /// <summary>The page's fixed labels, by name.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>Their roles, or that they have no access.</summary>
    public string Badge { get; private set; } = string.Empty;

    /// <summary>When they last signed in, or when they joined for someone without access.</summary>
    public string Aside { get; private set; } = string.Empty;

    /// <summary>Suspended or archived; empty for someone simply at work.</summary>
    public string StatusPill { get; private set; } = string.Empty;

    /// <summary>The lead shown while access is off.</summary>
    public string AccessOffLead { get; private set; } = string.Empty;

    /// <summary>What removing access will do, said before anything is written.</summary>
    public string RemoveSentence { get; private set; } = string.Empty;

    /// <summary>Why access cannot be removed here, when it cannot.</summary>
    public string AccessMessage { get; private set; } = string.Empty;

    /// <summary>The roles held, as one line.</summary>
    public string RoleText { get; private set; } = string.Empty;

    /// <summary>Why the chosen role cannot be saved, when it cannot.</summary>
    public string RoleMessage { get; private set; } = string.Empty;

    /// <summary>Why the role cannot be changed on one's own page.</summary>
    public string RoleHint { get; private set; } = string.Empty;

    /// <summary>What giving access with the chosen role will do.</summary>
    public string GiveSentence { get; private set; } = string.Empty;

    /// <summary>Whether a pin is kept, and since when.</summary>
    public string PinText { get; private set; } = string.Empty;

    /// <summary>The hint under the pin.</summary>
    public string PinHint { get; private set; } = string.Empty;

    /// <summary>The ask to choose a first pin.</summary>
    public string ChoosePinText { get; private set; } = string.Empty;

    /// <summary>Whether a password is kept, and since when.</summary>
    public string PasswordText { get; private set; } = string.Empty;

    /// <summary>How they sign in: pin or password.</summary>
    public string SignsInText { get; private set; } = string.Empty;

    /// <summary>The hint for someone who has a password but signs in with their pin.</summary>
    public string SignsInHint { get; private set; } = string.Empty;

    /// <summary>How many wrong attempts locked them out.</summary>
    public string LockedLead { get; private set; } = string.Empty;

    /// <summary>Until when they are locked out.</summary>
    public string LockedText { get; private set; } = string.Empty;

    /// <summary>What is shown while there is no activity.</summary>
    public string EmptyActivityText { get; private set; } = string.Empty;

    /// <summary>The hand-over dialog's title.</summary>
    public string HandOverTitle { get; private set; } = string.Empty;

    /// <summary>The hand-over dialog's lead.</summary>
    public string HandOverLead { get; private set; } = string.Empty;

    /// <summary>The hand-over dialog's text.</summary>
    public string HandOverText { get; private set; } = string.Empty;

    /// <summary>How long a password must at least be.</summary>
    public string PasswordMinimumHint { get; private set; } = string.Empty;

    /// <summary>The archive dialog's title.</summary>
    public string ArchiveTitle { get; private set; } = string.Empty;

    /// <summary>The archive dialog's text.</summary>
    public string ArchiveText { get; private set; } = string.Empty;

    /// <summary><paramref name="file"/> is the record shown first; <paramref name="changed"/> carries one notice out for the whole list
    /// to show after every change made here.</summary>
    public StaffMemberViewModel(
        StaffMembersServices services,
        StaffMemberFile file,
        bool writeAllowed,
        Guid actingUid,
        Action<string> changed
    ) {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(changed);

        this.services = services;
        this.file = file;
        this.writeAllowed = writeAllowed;
        this.changed = changed;
        // Read once when the page is made, so a change in who may hand over needs a new page.
        mayHandOver = services.Administration.MayHandOver(services.Actors.BeginActionAs());
        this.actingUid = actingUid;

        DateRule = InputRules.Date(services.Formatter.Profile);
        Roles = [];
        Activity = [];

        foreach (StaffRole role in services.Roles()) {
            Roles.Add(new StaffRoleChoice(role.Uid, RoleName(role.Uid, role.Name)));
        }

        // TakeFile must run before Resolve, since the texts depend on the chosen role and edits.
        TakeFile();
        Resolve();
    }

    /// <summary>Whose page this is.</summary>
    public Guid Uid => file.Row.Uid;

    /// <summary>When they started, if it was written down — read as a day.</summary>
    public IInputRule DateRule { get; }

    /// <summary>Every role there is to give.</summary>
    public ObservableCollection<StaffRoleChoice> Roles { get; }

    /// <summary>What became of them, newest first.</summary>
    public ObservableCollection<StaffActivityRowViewModel> Activity { get; }

    /// <summary>Their name — the page's heading.</summary>
    public string Title => file.Row.Name;

    /// <summary>Info for someone with access, neutral for someone without.</summary>
    public StatusTone BadgeTone =>
        HasAccess ? StatusTone.Info : StatusTone.Neutral;

    /// <summary>Whether too many wrong attempts have locked them out here.</summary>
    public bool IsLockedOut => file.Row.IsLockedOutHere;

    /// <summary>Whether this person has left.</summary>
    public bool IsArchived => file.Row.Status == UserStatus.Archived;

    /// <summary>Whether <see cref="StatusPill"/> says anything — nothing for someone who is simply at work.</summary>
    public bool HasStatusPill => StatusPill.Length > 0;

    /// <summary>Whether this person may be archived — writing allowed and not archived already.</summary>
    public bool CanArchive => writeAllowed && !IsArchived;

    /// <summary>Whether anything on this page can be edited — someone who has left is shown, not opened up again.</summary>
    public bool IsEditable => writeAllowed && !IsArchived;

    /// <summary>Something here no longer matches what is kept — counted against the stored row, so clearing a box back to what is kept
    /// turns this off again.</summary>
    public bool IsDirty =>
        IsEditable
        && (
            !string.Equals(name.Trim(), file.Row.Name, StringComparison.Ordinal)
            || !string.Equals(phone.Trim(), file.Row.Phone, StringComparison.Ordinal)
            || !string.Equals(jobTitle.Trim(), file.Row.JobTitle, StringComparison.Ordinal)
            || !string.Equals(note.Trim(), file.Note, StringComparison.Ordinal)
            || joinedOn != file.JoinedOn
            || RoleChanged
            || RemovesAccess
        );

    /// <summary>Whether <see cref="Discard"/> means anything — a change to throw away, or access being given to step out of.</summary>
    public bool ShowsCancel => IsDirty || givingAccess;

    /// <summary>Whether Save would do anything — a change to keep, nothing busy and nothing refusing it.</summary>
    public bool CanSave => IsDirty && !busy && RoleMessage.Length == 0 && AccessMessage.Length == 0;

    /// <summary>What went wrong last time, in plain words.</summary>
    public string Error => error;

    /// <summary>Whether there is one.</summary>
    public bool HasError => error.Length > 0;

    /// <summary>The name as typed — required.</summary>
    public string Name {
        get => name;

        set {
            name = value ?? string.Empty;
            nameMessage = string.Empty;
            NotifyEdit();
            Notify(nameof(NameMessage));
        }
    }

    /// <summary>Why there is no name, when there isn't one.</summary>
    public string NameMessage => nameMessage;

    /// <summary>The phone, as typed.</summary>
    public string Phone {
        get => phone;

        set {
            phone = value ?? string.Empty;
            NotifyEdit();
        }
    }

    /// <summary>What they do here.</summary>
    public string JobTitle {
        get => jobTitle;

        set {
            jobTitle = value ?? string.Empty;
            NotifyEdit();
        }
    }

    /// <summary>A note for the shop's own records.</summary>
    public string Note {
        get => note;

        set {
            note = value ?? string.Empty;
            NotifyEdit();
        }
    }

    /// <summary>When they began, or empty — read as a day (<see cref="DateRule"/>).</summary>
    public DateOnly? JoinedOn {
        get => joinedOn;

        set {
            if (joinedOn == value) {
                return;
            }

            joinedOn = value;
            NotifyEdit();
        }
    }

    /// <summary>Whether the hint under <see cref="JobTitle"/> is shown — only for someone without access.</summary>
    public bool ShowsJobHint => !HasAccess;

    /// <summary>Whether this person holds an account at all.</summary>
    public bool HasAccess => file.Row.HasAppAccess;

    /// <summary>Whether the role, pin and activity sections apply to this person at all — someone with no account has none of those yet.</summary>
    public bool ShowsAccessControls => HasAccess || givingAccess;

    /// <summary>Whether to say they have no account — shown while one is <em>not</em> being set up here.</summary>
    public bool ShowsNoAccess => !HasAccess && !givingAccess;

    /// <summary>Whether the button to give this person an account is offered at all.</summary>
    public bool CanGiveAccess => IsEditable && mayHandOver && !HasAccess;

    /// <summary>Whether one is being set up on this page right now.</summary>
    public bool IsGivingAccess => givingAccess;

    /// <summary>Whether this person signs in. Turned on for someone without an account, it starts giving them one when that is allowed;
    /// turned off for someone with one, Save removes their access.</summary>
    public bool CanSignIn {
        get => canSignIn;

        set {
            if (canSignIn == value) {
                return;
            }

            canSignIn = value;

            // Only someone without an account can be given one this way. For someone with one,
            // turning off is left pending until Save.
            if (value && !HasAccess) {
                if (CanGiveAccess is false) {
                    // Nobody here may hand one out, so the toggle goes back off.
                    canSignIn = false;
                } else {
                    givingAccess = true;
                }
            } else if (!value && givingAccess) {
                // Turning it off while an account is being set up just stops setting it up.
                givingAccess = false;
            }

            Refresh();
        }
    }

    /// <summary>Whether the header toggle works for this person right now — someone with an account may have it taken away, but not on
    /// their own page; someone without one may be given one where that is allowed.</summary>
    public bool IsCanSignInEditable =>
        IsEditable && HasAccess ? !IsOwnPage : IsEditable && CanGiveAccess;

    /// <summary>Whether <see cref="CanSignIn"/> is turned <em>off</em> on somebody who <em>has</em> an account — only Save writes it.</summary>
    public bool RemovesAccess => HasAccess && !canSignIn;

    /// <summary>Whether <see cref="RemoveSentence"/> is shown — held back while <see cref="AccessMessage"/> says why the change cannot be made.</summary>
    public bool ShowsRemoveSentence => RemovesAccess && AccessMessage.Length == 0;

    /// <summary>Whether <see cref="AccessMessage"/> says something.</summary>
    public bool HasAccessMessage => AccessMessage.Length > 0;

    /// <summary>Whether someone is looking at their own page.</summary>
    public bool IsOwnPage => file.Row.Uid == actingUid;

    /// <summary>The one role chosen; null is someone with no role yet, and is never taken as a choice.</summary>
    public StaffRoleChoice? SelectedRole {
        get => selectedRole;

        set {
            if (Equals(selectedRole, value) || value is null) {
                return;
            }

            selectedRole = value;
            Refresh();
        }
    }

    /// <summary>Whether <see cref="SelectedRole"/> can be changed right now — for someone with an account or being given one, and never on
    /// one's own page.</summary>
    public bool IsRoleEditable => IsEditable && !IsOwnPage && (HasAccess || givingAccess);

    /// <summary>The opposite of <see cref="IsRoleEditable"/>.</summary>
    public bool IsRoleReadOnly => !IsRoleEditable;

    /// <summary>Whether <see cref="RoleMessage"/> says something.</summary>
    public bool HasRoleMessage => RoleMessage.Length > 0;

    /// <summary>Whether <see cref="RoleHint"/> says something.</summary>
    public bool HasRoleHint => RoleHint.Length > 0;

    /// <summary>Whether a pin is kept for them.</summary>
    public bool HasPin => file.HasPin;

    /// <summary>Whether Reset pin is offered — for someone with an account who is not locked out and not being given one.</summary>
    public bool ShowsResetPin => IsEditable && mayHandOver && HasAccess && !IsLockedOut && !givingAccess;

    /// <summary>Whether Unlock is offered — for someone with an account who is locked out.</summary>
    public bool ShowsUnlock => IsEditable && HasAccess && IsLockedOut;

    /// <summary>Whether a first pin is asked for — while access is being given, or for someone with an account but no pin who is not
    /// locked out.</summary>
    public bool ShowsChoosePin => IsEditable && mayHandOver && (givingAccess || HasAccess && !HasPin && !IsLockedOut);

    /// <summary>Whether the kept pin is shown — the opposite of <see cref="ShowsChoosePin"/>.</summary>
    public bool ShowsPinField => !ShowsChoosePin;

    /// <summary>Whether a password is needed besides the pin — for the role being given or chosen, or else for the roles held.</summary>
    public bool IsStrict => services.Administration.NeedsPassword(
        Uid,
        givingAccess || RoleChanged ? selectedRole?.Uid : null
    );

    /// <summary>Whether the password line is shown — for someone with an account who needs one, and not while access is being given.</summary>
    public bool ShowsPassword => HasAccess && IsStrict && !givingAccess;

    /// <summary>Whether <see cref="SignsInText"/> is shown — whenever the password line is not.</summary>
    public bool ShowsSignsIn => !ShowsPassword;

    /// <summary>Whether Unlock and reset is offered — for someone locked out, by someone who may hand over.</summary>
    public bool ShowsUnlockAndReset => IsEditable && mayHandOver && IsLockedOut;

    /// <summary>Whether the month's figures have arrived.</summary>
    public bool HasFigures => figures is not null;

    /// <summary>Sales this month.</summary>
    public string FiguresSales => figures is { } month ? services.Formatter.Count(month.Sales) : string.Empty;

    /// <summary>What those sales were worth.</summary>
    public string FiguresWorth => figures is { } month ? services.Formatter.AmountPlain(month.Worth) : string.Empty;

    /// <summary>Discounts given this month.</summary>
    public string FiguresDiscounts => figures is { } month ? services.Formatter.AmountPlain(month.Discounts) : string.Empty;

    /// <summary>Sales voided this month.</summary>
    public string FiguresVoided => figures is { } month ? services.Formatter.Count(month.Voided) : string.Empty;

    /// <summary>Where the currency goes around the amounts.</summary>
    public MoneyAffix Affix => MoneyAffix.From(services.Formatter);

    /// <summary>Whether there is any activity to show.</summary>
    public bool HasActivity => Activity.Count > 0;

    /// <summary>Whether <see cref="EmptyActivityText"/> is shown instead.</summary>
    public bool ShowsEmptyActivity => Activity.Count == 0;

    /// <summary>Whether the open hand-over asks for a password too.</summary>
    public bool HandOverNeedsPassword { get; private set; }

    /// <summary>The pin typed into the hand-over dialog.</summary>
    public string Pin {
        get => pin;

        set {
            pin = value ?? string.Empty;
            ClearHandOverError();
        }
    }

    /// <summary>The pin typed again.</summary>
    public string PinAgain {
        get => pinAgain;

        set {
            pinAgain = value ?? string.Empty;
            ClearHandOverError();
        }
    }

    /// <summary>The password typed into the hand-over dialog.</summary>
    public string Password {
        get => password;

        set {
            password = value ?? string.Empty;
            ClearHandOverError();
        }
    }

    /// <summary>The password typed again.</summary>
    public string PasswordAgain {
        get => passwordAgain;

        set {
            passwordAgain = value ?? string.Empty;
            ClearHandOverError();
        }
    }

    /// <summary>Why the hand-over was refused, in plain words.</summary>
    public string HandOverError => handOverError;

    /// <summary>Whether there is one.</summary>
    public bool HasHandOverError => handOverError.Length > 0;

    /// <summary>Whether the archive dialog is open.</summary>
    public bool IsArchiveOpen => isArchiveOpen;

    /// <summary>Why they are being archived, as typed.</summary>
    public string Why {
        get => why;
        set => why = value ?? string.Empty;
    }

    /// <summary>Why archiving was refused, in plain words.</summary>
    public string ArchiveError => archiveError;

    /// <summary>Whether there is one.</summary>
    public bool HasArchiveError => archiveError.Length > 0;

    /// <summary>Whether the hand-over dialog (give access, reset, unlock and reset) is open.</summary>
    public bool IsHandOverOpen => handOver is not null;

    /// <summary>Whether either dialog is open.</summary>
    public bool IsDialogOpen => IsHandOverOpen || isArchiveOpen;

    /// <summary>Who looks up a name for someone else in the activity.</summary>
    internal Func<Guid, string>? NameLookup { get; set; }

    /// <summary>
    /// False for someone without access, so while access is being given the chosen role is not a
    /// change. IsDirty then stays off from the role alone, and the account comes from the hand-over
    /// dialog, not from Save. Several roles held count as changed even if the choice is one of
    /// them, because Save leaves exactly one.
    /// </summary>
    private bool RoleChanged {
        get {
            if (!HasAccess || selectedRole is not StaffRoleChoice choice) {
                return false;
            }

            IReadOnlyList<StaffRole> held = file.Row.Roles;
            return held.Count != 1 || held[0].Uid != choice.Uid;
        }
    }

    private string First => FirstName(file.Row.Name);

    /// <summary>Reads the month's figures — only for someone with access, and only for whoever may see them.</summary>
    public async Task LoadFiguresAsync() {
        Func<UserActor, Guid, CancellationToken, Task<StaffMonthFigures>>? read = services.MonthFigures;

        if (read is null || !HasAccess) {
            return;
        }

        UserActor actor = services.Actors.BeginActionAs();

        // Seeing one's own figures needs ReportViewEmployee. Seeing anyone else's also needs
        // ReportViewStaffPerformance. With neither, figures stay null and HasFigures stays off.
        if (
            !actor.Permissions.Has(Permissions.ReportViewEmployee)
            || Uid != actor.UserUid && !actor.Permissions.Has(Permissions.ReportViewStaffPerformance)
        ) {
            return;
        }

        try {
            // The read runs on the pool and resumes here for the bound properties. Any failure but
            // running out of memory leaves the figures empty instead of breaking the page.
            figures = await Task.Run(() => read(actor, Uid, CancellationToken.None)).ConfigureAwait(true);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            figures = null;
        }

        Refresh();
    }

    /// <summary>Starts giving this person an account, with the cashier role unless another is chosen already.</summary>
    public void BeginGiveAccess() {
        if (!CanGiveAccess) {
            return;
        }

        givingAccess = true;
        canSignIn = true;
        // An existing choice is kept. Otherwise the shipped cashier role is taken, or else the
        // first role listed, or null when there are no roles at all. In that last case
        // BeginHandOver refuses GiveAccess.
        selectedRole ??= Roles.FirstOrDefault(role => role.Uid == ShippedRoles.CashierUid) ?? Roles.FirstOrDefault();
        error = string.Empty;
        Refresh();
    }

    /// <summary>Puts back what is kept.</summary>
    public void Discard() {
        TakeFile();
        error = string.Empty;
        nameMessage = string.Empty;
        Refresh();
    }

    /// <summary>Opens the hand-over dialog.</summary>
    public void BeginHandOver(StaffHandOverMode mode) {
        // GiveAccess needs a role; the other modes only need the right to hand over and an
        // editable page.
        if (!mayHandOver || !IsEditable || mode == StaffHandOverMode.GiveAccess && selectedRole is null) {
            return;
        }

        handOver = mode;
        ClearSecrets();
        handOverError = string.Empty;
        Refresh();
    }

    /// <summary>Closes the hand-over dialog and forgets what was typed.</summary>
    public void CancelHandOver() {
        handOver = null;
        ClearSecrets();
        handOverError = string.Empty;
        Refresh();
    }

    /// <summary>Gives access, resets the pin, or unlocks and resets, with what was typed; what was typed is forgotten either way.</summary>
    public async Task SubmitHandOverAsync() {
        // Returns quietly when no dialog is open or another write is running, so a double press
        // sends nothing twice.
        if (handOver is not StaffHandOverMode mode || busy) {
            return;
        }

        busy = true;
        UserActor actor = services.Actors.BeginActionAs();
        // The secrets are read from the fields before any await, so what is sent is what was typed
        // when Submit was pressed, even if the boxes change while the call runs.
        HandOverSecrets secrets = new(pin.AsMemory(), pinAgain.AsMemory(), password.AsMemory(), passwordAgain.AsMemory());

        try {
            // Unlock and reset is two writes: the unlock must be applied first, and a refusal
            // stops before any pin is written. If the unlock succeeds and the reset is then
            // refused, the person stays unlocked with their old pin.
            if (mode == StaffHandOverMode.UnlockAndReset) {
                GuardedOperation<Guid, StaffMemberOutcome> unlock = services.Administration.Unlock;
                StaffMemberOutcome unlocked = StaffMemberOutcome.Settle(
                    await unlock.InvokeAsync(actor, Uid, default).ConfigureAwait(true),
                    Uid
                );

                if (!unlocked.Applied) {
                    handOverError = RefusalText(unlocked.Verdict);
                    return;
                }
            }

            // Give access needs a chosen role; in GiveAccess mode with no role, this falls through
            // to a reset. BeginHandOver refuses GiveAccess without a role, so that only happens if
            // the role is cleared while the dialog is open.
            HandOverOutcome outcome = mode == StaffHandOverMode.GiveAccess && selectedRole is StaffRoleChoice role
                ? await services.Administration.GiveAccessAsync(actor, Uid, role.Uid, secrets, default).ConfigureAwait(true)
                : await services.Administration.ResetAsync(actor, Uid, secrets, default).ConfigureAwait(true);

            if (outcome.Verdict != HandOverVerdict.Saved) {
                handOverError = HandOverRefusal(outcome);
                return;
            }

            // Only a saved hand-over closes the dialog and ends giving access; a refusal keeps the
            // dialog open with its error, and the finally block still clears what was typed.
            handOver = null;
            givingAccess = false;
            // The notice goes out before the finally block's Refresh. The record shown here is not
            // reloaded, so HasAccess and HasPin stay as they were until Take brings a new file.
            changed(services.Localiser.Text(
                mode == StaffHandOverMode.GiveAccess ? StaffMembersStringKeys.NoticeAccessGiven : StaffMembersStringKeys.NoticePinSaved,
                Named(file.Row.Name)
            ));
        } finally {
            ClearSecrets();
            busy = false;
            Refresh();
        }
    }

    /// <summary>Unlocks someone locked out.</summary>
    public async Task UnlockAsync() {
        if (!ShowsUnlock || busy) {
            return;
        }

        busy = true;

        try {
            GuardedOperation<Guid, StaffMemberOutcome> unlock = services.Administration.Unlock;
            StaffMemberOutcome outcome = StaffMemberOutcome.Settle(
                await unlock.InvokeAsync(services.Actors.BeginActionAs(), Uid, default).ConfigureAwait(true),
                Uid
            );

            if (outcome.Applied) {
                changed(services.Localiser.Text(StaffMembersStringKeys.NoticeUnlocked, Named(file.Row.Name)));
                return;
            }

            error = RefusalText(outcome.Verdict);
        } finally {
            busy = false;
            Refresh();
        }
    }

    /// <summary>Opens the archive dialog.</summary>
    public void BeginArchive() {
        if (!CanArchive) {
            return;
        }

        why = string.Empty;
        archiveError = string.Empty;
        isArchiveOpen = true;
        Refresh();
    }

    /// <summary>Closes the archive dialog without archiving.</summary>
    public void KeepPerson() {
        isArchiveOpen = false;
        archiveError = string.Empty;
        Refresh();
    }

    /// <summary>Archives this person with the reason typed.</summary>
    public async Task ConfirmArchiveAsync() {
        if (!isArchiveOpen || busy) {
            return;
        }

        busy = true;

        try {
            StaffMemberOutcome outcome = await services.Administration
                .ArchiveAsync(services.Actors.BeginActionAs(), Uid, why, default)
                .ConfigureAwait(true);

            if (outcome.Applied) {
                isArchiveOpen = false;
                changed(services.Localiser.Text(StaffMembersStringKeys.NoticeArchived, Named(file.Row.Name)));
                return;
            }

            archiveError = RefusalText(outcome.Verdict);
        } finally {
            busy = false;
            Refresh();
        }
    }

    /// <summary>Keeps the details, then removes access or changes the role when either was asked for.</summary>
    public async Task SaveAsync() {
        if (!CanSave) {
            return;
        }

        // Checked after CanSave, so an empty name only shows its message once something has
        // changed. The value sent below is untrimmed, while the notice uses the trimmed name.
        if (name.Trim().Length == 0) {
            nameMessage = services.Localiser.Text(StaffMembersStringKeys.NameRequired);
            Refresh();
            return;
        }

        busy = true;
        error = string.Empty;
        UserActor actor = services.Actors.BeginActionAs();
        string savedName = name.Trim();

        // Details are written first and on their own. If removing access or changing the role is
        // then refused, the details stay saved, the error shows the refusal and no notice is sent.
        try {
            GuardedOperation<StaffMemberDetails, StaffMemberOutcome> editDetails = services.Administration.EditDetails;
            StaffMemberOutcome saved = StaffMemberOutcome.Settle(
                await editDetails
                    .InvokeAsync(actor, new StaffMemberDetails(Uid, name, phone, jobTitle, note, joinedOn), default)
                    .ConfigureAwait(true),
                Uid
            );

            if (!saved.Applied) {
                error = RefusalText(saved.Verdict);
                return;
            }

            string notice = services.Localiser.Text(StaffMembersStringKeys.NoticeSaved, Named(savedName));

            // Removing access and changing the role are never done in one Save; RoleChanged is
            // false once access is gone, so removing wins.
            if (RemovesAccess) {
                GuardedOperation<Guid, StaffMemberOutcome> removeAccess = services.Administration.RemoveAccess;
                StaffMemberOutcome removed = StaffMemberOutcome.Settle(
                    await removeAccess.InvokeAsync(actor, Uid, default).ConfigureAwait(true),
                    Uid
                );

                if (!removed.Applied) {
                    error = RefusalText(removed.Verdict);
                    return;
                }

                notice = services.Localiser.Text(StaffMembersStringKeys.NoticeAccessRemoved, Named(savedName));
            } else if (RoleChanged && selectedRole is StaffRoleChoice role) {
                RoleChangeOutcome roleChange = await services.Administration
                    .ChangeRoleAsync(actor, Uid, role.Uid, default)
                    .ConfigureAwait(true);

                // Unchanged counts as success, because the role wanted may already be held.
                if (roleChange.Verdict is not (StaffMemberVerdict.Accepted or StaffMemberVerdict.NoChange)) {
                    error = RefusalText(roleChange.Verdict);
                    return;
                }

                // Only the notice changes here; the password itself is not asked for on this page.
                if (roleChange.NeedsPassword) {
                    notice = services.Localiser.Text(
                        StaffMembersStringKeys.NoticeNeedsPassword,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = savedName, ["role"] = role.Name }
                    );
                }
            }

            changed(notice);
        } finally {
            busy = false;
            Refresh();
        }
    }

    /// <summary>Shows <paramref name="next"/> instead, throwing away anything typed.</summary>
    public void Take(StaffMemberFile next) {
        ArgumentNullException.ThrowIfNull(next);

        file = next;
        TakeFile();
        Refresh();
    }

    /// <summary>
    /// Rebuilds every text from the record and the current edits. It runs from the constructor and
    /// from Refresh, so all wording here must follow from fields and not be cached elsewhere.
    /// </summary>
    protected override void Resolve() {
        ILocaliser localiser = services.Localiser;
        IValueFormatter formatter = services.Formatter;
        StaffRow row = file.Row;

        Words = StaffMembersStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        RoleText = row.Roles.Count == 0
            ? localiser.Text(StaffMembersStringKeys.RoleNone)
            : string.Join(", ", row.Roles.Select(role => RoleName(role.Uid, role.Name)));
        Badge = HasAccess ? RoleText : localiser.Text(StaffMembersStringKeys.ChipNoAccess);

        StatusPill = row.Status switch {
            UserStatus.Suspended => localiser.Text(StaffMembersStringKeys.StatusSuspended),
            UserStatus.Archived => localiser.Text(StaffMembersStringKeys.StatusArchived),
            _ => string.Empty,
        };

        if (HasAccess) {
            Aside = row.LastSignedInHere is DateTimeOffset last
                ? localiser.Text(StaffMembersStringKeys.MetaLast, new Dictionary<string, string> { ["when"] = When(last, true) })
                : localiser.Text(StaffMembersStringKeys.MetaNever);
        } else {
            Aside = file.JoinedOn is DateOnly joined
                ? localiser.Text(StaffMembersStringKeys.MetaJoined, new Dictionary<string, string> { ["date"] = formatter.BusinessDate(joined) })
                : string.Empty;
        }

        AccessOffLead = localiser.Text(StaffMembersStringKeys.AccessOffLead, Named(row.Name));

        // Only an administrator who is the last active one counts; the file says who is last, the
        // row whether this person holds the role.
        bool lastOwner = file.IsLastActiveAdministrator && row.IsAdministrator;

        // A role change that keeps the administrator role is allowed even for the last one. Any
        // other choice is held back here, before the write is tried.
        RoleMessage = RoleChanged && lastOwner && selectedRole?.Uid != ShippedRoles.AdministratorUid
            ? localiser.Text(StaffMembersStringKeys.RoleLastOwner, Named(row.Name))
            : string.Empty;
        // Nothing stops the wording when access is kept. Removing one's own access is named before
        // the last-administrator case, so someone on their own page sees that reason first.
        AccessMessage = !RemovesAccess ? string.Empty
            : IsOwnPage ? localiser.Text(StaffMembersStringKeys.AccessOwn)
            : lastOwner ? localiser.Text(StaffMembersStringKeys.RoleLastOwner, Named(row.Name))
            : string.Empty;
        RoleHint = IsOwnPage && HasAccess && IsEditable ? localiser.Text(StaffMembersStringKeys.RoleOwn) : string.Empty;
        RemoveSentence = localiser.Text(StaffMembersStringKeys.RemoveSentence, Named(row.Name));
        GiveSentence = givingAccess && selectedRole is StaffRoleChoice giving
            ? localiser.Text(
                StaffMembersStringKeys.GiveSentence,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = row.Name, ["role"] = giving.Name }
            )
            : string.Empty;

        PinText = file.HasPin ? SetText(file.PinSetAt) : localiser.Text(StaffMembersStringKeys.PinNone);
        PasswordText = file.HasPassword
            ? SetText(file.PasswordSetAt, StaffMembersStringKeys.PasswordSet)
            : localiser.Text(StaffMembersStringKeys.PasswordNone);
        ChoosePinText = localiser.Text(StaffMembersStringKeys.PinChoose, new Dictionary<string, string> { ["first"] = First });
        // The three hints rule each other out in this order: choosing a first pin, then needing a
        // password, then the plain hint.
        PinHint = ShowsChoosePin ? localiser.Text(StaffMembersStringKeys.PinHintNew)
            : IsStrict ? localiser.Text(StaffMembersStringKeys.PinHintStrict)
            : localiser.Text(StaffMembersStringKeys.PinHintPerson, new Dictionary<string, string> { ["first"] = First });
        // Signs in with the pin when that is the default or when no password is kept. Only someone
        // with a password who uses the pin by default gets the hint.
        SignsInText = file.PinAsDefault || !file.HasPassword
            ? localiser.Text(StaffMembersStringKeys.SignsInPin)
            : localiser.Text(StaffMembersStringKeys.SignsInPassword);
        SignsInHint = file.PinAsDefault && file.HasPassword ? localiser.Text(StaffMembersStringKeys.SignsInHint) : string.Empty;

        if (row.LockedOutUntil is DateTimeOffset until) {
            LockedLead = localiser.Plural(
                StaffMembersStringKeys.LockedLead,
                row.FailuresHere,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = row.Name, ["count"] = formatter.Count(row.FailuresHere) }
            );
            LockedText = localiser.Text(StaffMembersStringKeys.LockedText, new Dictionary<string, string> { ["time"] = formatter.TimeOf(until) });
        } else {
            LockedLead = string.Empty;
            LockedText = string.Empty;
        }

        EmptyActivityText = HasAccess
            ? localiser.Text(StaffMembersStringKeys.ActivityEmptyAccess)
            : localiser.Text(StaffMembersStringKeys.ActivityEmptyNoAccess, new Dictionary<string, string> { ["first"] = First });

        // For GiveAccess the chosen role decides whether a password is asked; for reset modes only
        // the roles already held count, so null is passed.
        HandOverNeedsPassword = handOver is StaffHandOverMode mode
            && services.Administration.NeedsPassword(Uid, mode == StaffHandOverMode.GiveAccess ? selectedRole?.Uid : null);
        HandOverTitle = localiser.Text(
            HandOverNeedsPassword ? StaffMembersStringKeys.HandOverTitleBoth : StaffMembersStringKeys.HandOverTitle,
            Named(row.Name)
        );
        HandOverLead = localiser.Text(StaffMembersStringKeys.HandOverLead, new Dictionary<string, string> { ["first"] = First });
        HandOverText = localiser.Text(HandOverNeedsPassword ? StaffMembersStringKeys.HandOverTextBoth : StaffMembersStringKeys.HandOverText);
        PasswordMinimumHint = localiser.Text(
            StaffMembersStringKeys.HandOverPasswordHint,
            new Dictionary<string, string> { ["minimum"] = formatter.Count(services.PasswordMinimumLength()) }
        );
        ArchiveTitle = localiser.Text(StaffMembersStringKeys.ArchiveTitle, Named(row.Name));
        ArchiveText = localiser.Text(StaffMembersStringKeys.ArchiveText, new Dictionary<string, string> { ["first"] = First });

        RebuildActivity();
    }

    /// <summary>
    /// Copies the stored record into the editable fields and ends any giving of access. The first
    /// role held becomes the choice; if it is not among the roles offered, it is added so the
    /// picker can show it. Nothing is notified here; callers refresh afterwards.
    /// </summary>
    private void TakeFile() {
        StaffRow row = file.Row;

        name = row.Name;
        phone = row.Phone;
        jobTitle = row.JobTitle;
        note = file.Note;
        joinedOn = file.JoinedOn;
        canSignIn = row.HasAppAccess;
        givingAccess = false;
        selectedRole = row.Roles.Count > 0
            ? Roles.FirstOrDefault(choice => choice.Uid == row.Roles[0].Uid) ?? AddChoice(row.Roles[0])
            : null;
    }

    private StaffRoleChoice AddChoice(StaffRole role) {
        StaffRoleChoice choice = new(role.Uid, RoleName(role.Uid, role.Name));
        Roles.Add(choice);
        return choice;
    }

    private void RebuildActivity() {
        Activity.Clear();

        foreach (StaffEvent each in file.Events.OrderByDescending(staffEvent => staffEvent.At)) {
            Activity.Add(RowOf(each));
        }
    }

    private StaffActivityRowViewModel RowOf(StaffEvent each) {
        ILocaliser localiser = services.Localiser;

        (ResourceKey key, StatusTone tone) = each.Kind switch {
            StaffEventKind.SignedIn => (StaffMembersStringKeys.EventSignedIn, StatusTone.Neutral),
            StaffEventKind.WrongPin => (StaffMembersStringKeys.EventWrongPin, StatusTone.Warn),
            StaffEventKind.LockedOut => (StaffMembersStringKeys.EventLockedOut, StatusTone.Danger),
            StaffEventKind.ScreenLocked => (StaffMembersStringKeys.EventScreenLocked, StatusTone.Neutral),
            StaffEventKind.RoleChanged => (StaffMembersStringKeys.EventRoleChanged, StatusTone.Info),
            StaffEventKind.CredentialChanged => (StaffMembersStringKeys.EventCredentialChanged, StatusTone.Neutral),
            StaffEventKind.AccessChanged => (
                each.Granted ? StaffMembersStringKeys.EventAccessGiven : StaffMembersStringKeys.EventAccessRemoved,
                StatusTone.Info
            ),
            StaffEventKind.SaleVoided => (StaffMembersStringKeys.EventSaleVoided, StatusTone.Warn),
            StaffEventKind.ApprovalReceived => (StaffMembersStringKeys.EventApprovalReceived, StatusTone.Info),
            StaffEventKind.ApprovalGiven => (StaffMembersStringKeys.EventApprovalGiven, StatusTone.Neutral),
            StaffEventKind.Added => (StaffMembersStringKeys.EventAdded, StatusTone.Neutral),
            StaffEventKind.Archived => (StaffMembersStringKeys.EventArchived, StatusTone.Neutral),
            _ => (StaffMembersStringKeys.EventDetailsChanged, StatusTone.Neutral),
        };

        List<string> parts = [];

        if (each.RegisterUid is Guid registerUid) {
            string? computer = services.ComputerName(registerUid);

            if (!string.IsNullOrEmpty(computer)) {
                parts.Add(computer);
            }
        }

        // An event that names this same person as the other party gets no "by" or "for" part, and
        // neither does one whose name cannot be found.
        if (each.OtherUid is Guid otherUid && otherUid != Uid) {
            string other = NameOf(otherUid);

            if (other.Length > 0) {
                ResourceKey relation = each.Kind switch {
                    StaffEventKind.ApprovalReceived => StaffMembersStringKeys.EventApprovedBy,
                    StaffEventKind.ApprovalGiven => StaffMembersStringKeys.EventFor,
                    _ => StaffMembersStringKeys.EventBy,
                };

                parts.Add(localiser.Text(relation, Named(other)));
            }
        }

        return new StaffActivityRowViewModel(When(each.At, false), localiser.Text(key), string.Join(" · ", parts), tone);
    }

    private string NameOf(Guid uid) => NameLookup?.Invoke(uid) ?? string.Empty;

    /// <summary>
    /// Today and yesterday read as words plus the time; older moments use the full date and time.
    /// Lower-casing the first letter only happens for the today and yesterday words, so the
    /// sentence "last …" can run on. For example, "Today at 9:40" becomes "today at 9:40".
    /// </summary>
    private string When(DateTimeOffset at, bool lowerCase) {
        IValueFormatter formatter = services.Formatter;
        DateOnly day = services.DayOf(at);
        DateOnly today = services.Today();
        Dictionary<string, string> time = new() { ["time"] = formatter.TimeOf(at) };

        string text = day == today ? services.Localiser.Text(StaffMembersStringKeys.LastToday, time)
            : day == today.AddDays(-1) ? services.Localiser.Text(StaffMembersStringKeys.LastYesterday, time)
            : formatter.DateAndTime(at);

        if (!lowerCase || text.Length == 0 || day < today.AddDays(-1)) {
            return text;
        }

        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// A pin or password that is kept with no date still says it is held, just without a date.
    /// </summary>
    private string SetText(DateTimeOffset? at, ResourceKey? key = null) {
        if (at is not DateTimeOffset setAt) {
            return services.Localiser.Text(StaffMembersStringKeys.PinHeld);
        }

        return services.Localiser.Text(
            key ?? StaffMembersStringKeys.PinSet,
            new Dictionary<string, string> { ["date"] = services.Formatter.DateOf(setAt) }
        );
    }

    /// <summary>
    /// The shipped administrator role is always shown under the localised owner name, whatever name
    /// is stored for it.
    /// </summary>
    private string RoleName(Guid uid, string stored) =>
        uid == ShippedRoles.AdministratorUid ? services.Localiser.Text(StaffMembersStringKeys.RoleOwner) : stored;

    private string HandOverRefusal(HandOverOutcome outcome) {
        ILocaliser localiser = services.Localiser;
        Dictionary<string, string> minimum = new() { ["minimum"] = services.Formatter.Count(services.PasswordMinimumLength()) };

        return outcome.Verdict switch {
            HandOverVerdict.PinNotFourDigits => localiser.Text(StaffMembersStringKeys.HandOverPinDigits),
            HandOverVerdict.PinsDiffer => localiser.Text(StaffMembersStringKeys.HandOverPinsDiffer),
            HandOverVerdict.PasswordTooShort => localiser.Text(StaffMembersStringKeys.HandOverPasswordShort, minimum),
            HandOverVerdict.PasswordsDiffer => localiser.Text(StaffMembersStringKeys.HandOverPasswordsDiffer),
            HandOverVerdict.PasswordRefused => localiser.Text(StaffMembersStringKeys.HandOverPasswordRefused),
            HandOverVerdict.NotAdministrator => localiser.Text(StaffMembersStringKeys.HandOverNotOwner),
            HandOverVerdict.PinSaltNotGranted => localiser.Text(StaffMembersStringKeys.HandOverNoSalt),
            HandOverVerdict.NotCoordinator => CoordinatorText(),
            HandOverVerdict.AccessRefused when outcome.Access is StaffMemberVerdict access => RefusalText(access),
            _ => localiser.Text(StaffMembersStringKeys.HandOverFailed),
        };
    }

    private string RefusalText(StaffMemberVerdict verdict) {
        ILocaliser localiser = services.Localiser;

        return verdict switch {
            StaffMemberVerdict.NameRequired => localiser.Text(StaffMembersStringKeys.NameRequired),
            StaffMemberVerdict.LastActiveAdministrator => localiser.Text(StaffMembersStringKeys.RefusedLastOwner, Named(file.Row.Name)),
            StaffMemberVerdict.OwnRecord => localiser.Text(StaffMembersStringKeys.RefusedOwn),
            StaffMemberVerdict.NotAdministrator => localiser.Text(StaffMembersStringKeys.RefusedNotOwner),
            StaffMemberVerdict.UnknownRole => localiser.Text(StaffMembersStringKeys.RefusedRole),
            StaffMemberVerdict.Archived => localiser.Text(StaffMembersStringKeys.RefusedArchived),
            StaffMemberVerdict.PermissionDenied => localiser.Text(StaffMembersStringKeys.RefusedPermission),
            StaffMemberVerdict.StillOwedPay => localiser.Text(StaffMembersStringKeys.RefusedOwedPay, Named(file.Row.Name)),
            StaffMemberVerdict.StillEarnedNotPaid => localiser.Text(StaffMembersStringKeys.RefusedEarnedUnpaid, Named(file.Row.Name)),
            StaffMemberVerdict.StillHoldsAdvanceOrLoan => localiser.Text(StaffMembersStringKeys.RefusedHoldsDebt, Named(file.Row.Name)),
            StaffMemberVerdict.NotCoordinator => CoordinatorText(),
            StaffMemberVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
            _ => localiser.Text(StaffMembersStringKeys.RefusedFailed),
        };
    }

    /// <summary>
    /// Falls back to the general failure text when no ownership query is present or it says
    /// nothing.
    /// </summary>
    private string CoordinatorText() {
        IWriteOwnershipQuery? ownership = services.WriteOwnership;
        string sentence = ownership is not null ? CoordinatorSentence.For(ownership.Read(), services.Localiser) : string.Empty;

        return sentence.Length > 0 ? sentence : services.Localiser.Text(StaffMembersStringKeys.RefusedFailed);
    }

    /// <summary>
    /// Each edit clears the last error, since it belonged to the text as it was.
    /// </summary>
    private void NotifyEdit() {
        error = string.Empty;
        Notify(nameof(IsDirty));
        Notify(nameof(ShowsCancel));
        Notify(nameof(CanSave));
        Notify(nameof(Error));
        Notify(nameof(HasError));
    }

    /// <summary>
    /// Returns early so typing into a clean dialog does not raise notices.
    /// </summary>
    private void ClearHandOverError() {
        if (handOverError.Length == 0) {
            return;
        }

        handOverError = string.Empty;
        Notify(nameof(HandOverError));
        Notify(nameof(HasHandOverError));
    }

    /// <summary>
    /// The hand-over fields are plain strings, so clearing only drops these references; the typed
    /// text is not wiped from memory. Every path that opens, cancels or submits a hand-over comes
    /// through here, so nothing typed for one person survives into the next dialog.
    /// </summary>
    private void ClearSecrets() {
        pin = string.Empty;
        pinAgain = string.Empty;
        password = string.Empty;
        passwordAgain = string.Empty;
    }

    private static Dictionary<string, string> Named(string person) =>
        new(StringComparer.Ordinal) { ["name"] = person };

    /// <summary>
    /// The text before the first space of the trimmed name. For example, "Ana Lopez" gives "Ana"; a
    /// name with no space, or an empty one, comes back whole.
    /// </summary>
    internal static string FirstName(string fullName) {
        string trimmed = fullName.Trim();
        int space = trimmed.IndexOf(' ', StringComparison.Ordinal);

        return space <= 0 ? trimmed : trimmed[..space];
    }
}
