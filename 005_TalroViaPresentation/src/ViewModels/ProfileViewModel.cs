using TalroVia.Application.Security;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A person's own profile: the name and username, and — only when the
/// account has one — the two self-changeable credentials, the password and
/// the PIN.
/// </summary>
public sealed partial class ProfileViewModel : LocalisedViewModel, IPageLifecycle
{
    private readonly IActorSource actors;
    private readonly UserAdministrationService administration;
    private readonly IUserStore users;
    private readonly ICredentialStore credentials;
    private readonly IUserRoleStore? assignments;

    private ResourceKey? status;
    private string newPassword = string.Empty;
    private string confirmPassword = string.Empty;
    private string newPin = string.Empty;
    private string confirmPin = string.Empty;
    private bool pinAsDefault;
    private bool hasPin;
    private bool strictSubject;
    private Task<bool>? pinDefaultSave;
    private PersonRead? read;
    private int loadGeneration;

    /// <summary>
    /// Creates the profile for <paramref name="actors"/>' person.
    /// </summary>
    public ProfileViewModel(
        ILocaliser localiser,
        UserAdministrationService administration,
        IUserStore users,
        ICredentialStore credentials,
        IActorSource actors,
        IUserRoleStore? assignments = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(actors);
        Localiser = localiser;
        this.administration = administration;
        this.users = users;
        this.credentials = credentials;
        this.actors = actors;
        this.assignments = assignments;
        Resolve();
    }

    /// <summary>The page title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The page introduction.</summary>
    public string Intro { get; private set; } = string.Empty;

    /// <summary>The name field's label.</summary>
    public string NameLabel { get; private set; } = string.Empty;

    /// <summary>The username field's label.</summary>
    public string UsernameLabel { get; private set; } = string.Empty;

    /// <summary>The sign-in method field's label.</summary>
    public string SignsInWithLabel { get; private set; } = string.Empty;

    /// <summary>The person's name.</summary>
    public string PersonName { get; private set; } = string.Empty;

    /// <summary>The person's username.</summary>
    public string PersonUsername { get; private set; } = string.Empty;

    /// <summary>The sign-in method the person uses.</summary>
    public string PersonSignsInWith { get; private set; } = string.Empty;

    /// <summary>The note shown when no own credential can be changed here.</summary>
    public string CredentialsNote { get; private set; } = string.Empty;

    /// <summary>The password card's heading.</summary>
    public string PasswordHeading { get; private set; } = string.Empty;

    /// <summary>The password card's introduction.</summary>
    public string PasswordIntro { get; private set; } = string.Empty;

    /// <summary>The new password field's label.</summary>
    public string NewPasswordLabel { get; private set; } = string.Empty;

    /// <summary>The password confirmation field's label.</summary>
    public string ConfirmPasswordLabel { get; private set; } = string.Empty;

    /// <summary>The save-password button's label.</summary>
    public string SavePasswordLabel { get; private set; } = string.Empty;

    /// <summary>The PIN card's heading.</summary>
    public string PinHeading { get; private set; } = string.Empty;

    /// <summary>The PIN card's introduction.</summary>
    public string PinIntro { get; private set; } = string.Empty;

    /// <summary>The new PIN field's label.</summary>
    public string NewPinLabel { get; private set; } = string.Empty;

    /// <summary>The PIN confirmation field's label.</summary>
    public string ConfirmPinLabel { get; private set; } = string.Empty;

    /// <summary>The save-PIN button's label.</summary>
    public string SavePinLabel { get; private set; } = string.Empty;

    /// <summary>The PIN-as-default toggle's label.</summary>
    public string PinDefaultLabel { get; private set; } = string.Empty;

    /// <summary>Why the PIN-as-default toggle cannot be switched.</summary>
    public string PinDefaultReason { get; private set; } = string.Empty;

    /// <summary>The consequence line shown while the PIN is the default.</summary>
    public string PinConsequence { get; private set; } = string.Empty;

    /// <inheritdoc />
    public ILocaliser Localiser { get; }

    /// <summary>
    /// Reads the person and which credentials stand behind their sign-on.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new generation number. A result or failure is applied only while no
        // later load has started, so a slow earlier read cannot overwrite a newer one.
        int mine = ++loadGeneration;
        Guid actor = actors.BeginActionAs().UserUid;
        try
        {
            // The person, their credentials and their own assignment rows are
            // read together, so the snapshot never mixes two states.
            PersonRead loaded = await Task
                .Run(() => ReadPerson(actor), cancellationToken)
                .ConfigureAwait(true);
            // A later load started while this one was reading. Its snapshot wins, so this one is
            // dropped without touching state.
            if (mine != loadGeneration)
            {
                return;
            }

            read = loaded;
            // Only the load-failure line is cleared here. A save sets its outcome status before
            // reloading, and that message must still show after a successful reload.
            if (status is { } loadStatus && loadStatus.Equals(ProfileStringKeys.LoadFailed))
            {
                status = null;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled load keeps the previous snapshot and status and does not refresh the
            // view.
            return;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure from a superseded load is ignored, so it cannot mark a newer, successful
            // load as failed.
            if (mine != loadGeneration)
            {
                return;
            }

            // The previous snapshot in read is kept. Only the status changes to the failure line.
            status = ProfileStringKeys.LoadFailed;
        }

        Refresh();
    }

    /// <inheritdoc />
    public void OnShown(bool firstTime)
    {
        // The first showing does not reload here. Only a page shown again re-reads the person, so
        // changes made elsewhere appear.
        if (firstTime)
        {
            return;
        }

        _ = Purchases.KeptPageRefresh.RunAsync(() => LoadAsync());
    }

    /// <inheritdoc />
    public void OnHidden()
    {
        // Nothing to clear means no refresh. Leaving the page with drafts or a status line
        // discards them, so typed secrets do not survive being hidden.
        if (newPassword.Length == 0
            && confirmPassword.Length == 0
            && newPin.Length == 0
            && confirmPin.Length == 0
            && status is null)
        {
            return;
        }

        newPassword = string.Empty;
        confirmPassword = string.Empty;
        newPin = string.Empty;
        confirmPin = string.Empty;
        status = null;
        Refresh();
    }

    private PersonRead ReadPerson(Guid uid)
    {
        // The person, the credential presence and this person's own
        // assignment rows are read in one pass.
        User? person = users.Find(uid);
        // Only whether each credential exists is recorded. The stored credential itself is not
        // kept in the snapshot.
        bool hasPassword = credentials.Find(uid, CredentialMethod.Password) is not null;
        bool hasPin = credentials.Find(uid, CredentialMethod.Pin) is not null;
        List<Guid> roleUids = new();
        // Without a role store the person has no assignment rows, and the list is empty rather
        // than null.
        IEnumerable<Guid> own = assignments?.RolesOf(uid).Select(role => role.Uid)
            ?? Array.Empty<Guid>();
        roleUids.AddRange(own);
        return new PersonRead(uid, person, hasPassword, hasPin, roleUids.AsReadOnly());
    }

    /// <summary>
    /// Whether this person has a credential standing behind any
    /// self-changeable method.
    /// </summary>
    public bool MayChangeOwnCredentials { get; private set; }

    /// <summary>
    /// Whether any profile card renders: some own sign-on change, or the
    /// persisted default toggle.
    /// </summary>
    public bool ShowsPinCard => MayChangeOwnCredentials || ShowsPinDefault;

    /// <summary>
    /// Whether the credentials note renders.
    /// </summary>
    public bool ShowsCredentialsNote { get; private set; }

    /// <summary>
    /// Whether the PIN-as-default toggle card renders.
    /// </summary>
    public bool ShowsPinDefault { get; private set; }

    /// <summary>
    /// The draft state of the PIN-as-default toggle, bound two-way by the
    /// view — persists only through <see cref="ApplyPinAsDefaultAsync"/>.
    /// </summary>
    public bool PinAsDefault
    {
        get => pinAsDefault;
        set
        {
            // Setting the same value raises no change notifications.
            if (pinAsDefault == value)
            {
                return;
            }

            pinAsDefault = value;
            Notify(nameof(PinAsDefault));
            // The consequence line depends on the draft value, so it is re-evaluated with it.
            Notify(nameof(ShowsPinConsequence));
        }
    }

    /// <summary>
    /// Whether the toggle can be switched: only when a PIN is stored.
    /// </summary>
    public bool IsPinDefaultEnabled => hasPin;

    /// <summary>
    /// Whether the PIN-required explanatory line renders: the toggle is
    /// shown but there is no PIN to switch to.
    /// </summary>
    public bool ShowsPinDefaultReason => ShowsPinDefault && !hasPin;

    /// <summary>
    /// Whether the consequence line renders: the toggle is shown, the draft
    /// says the PIN is the default, and the strict subject applies.
    /// </summary>
    public bool ShowsPinConsequence => ShowsPinDefault && pinAsDefault && strictSubject;

    /// <summary>
    /// The one visible state line; empty when there is nothing to report.
    /// </summary>
    public string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Whether a status line has anything to show.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    /// <summary>
    /// The new password draft (bound two-way by the view).
    /// </summary>
    public string NewPassword
    {
        get => newPassword;
        // A null from the binding becomes empty. The length checks in OnHidden and the ordinal
        // comparison in the save methods therefore never see null.
        set => newPassword = value ?? string.Empty;
    }

    /// <summary>
    /// The new password confirmation draft.
    /// </summary>
    public string ConfirmPassword
    {
        get => confirmPassword;
        set => confirmPassword = value ?? string.Empty;
    }

    /// <summary>
    /// The new PIN draft (bound two-way by the view).
    /// </summary>
    public string NewPin
    {
        get => newPin;
        set => newPin = value ?? string.Empty;
    }

    /// <summary>
    /// The PIN confirmation draft.
    /// </summary>
    public string ConfirmPin
    {
        get => confirmPin;
        set => confirmPin = value ?? string.Empty;
    }

    /// <summary>
    /// Saves the own password and clears both drafts on a changed outcome.
    /// </summary>
    /// <returns><see langword="true"/> when the password changed.</returns>
    public async Task<bool> SavePasswordAsync(CancellationToken cancellationToken = default)
    {
        // The drafts must match exactly, case and all, before anything is sent. On a mismatch the
        // drafts are kept so they can be corrected.
        if (!newPassword.Equals(confirmPassword, StringComparison.Ordinal))
        {
            status = ProfileStringKeys.Mismatch;
            Refresh();
            return false;
        }

        // The service receives the actor, not a user id, so this always targets the signed-in
        // person.
        UserAdministrationOutcome outcome = await administration.ChangeOwnPasswordAsync(
            actors.BeginActionAs(),
            newPassword.AsMemory(),
            cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict == UserAdministrationVerdict.Accepted)
        {
            // Both drafts are cleared only on a change. On a refusal they stay so the person can
            // adjust them.
            newPassword = string.Empty;
            confirmPassword = string.Empty;
            status = ProfileStringKeys.PasswordChanged;
        }
        else
        {
            // An unauthorized outcome asks the person to turn to the account's owner. Other
            // refusals use the shared reason text.
            status = OwnCredentialRefusalFor(outcome);
        }

        // Reloading after the save updates credential presence and which cards render. The status
        // set above survives because it is not the load-failure line.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        return outcome.Verdict == UserAdministrationVerdict.Accepted;
    }

    /// <summary>
    /// Saves the own PIN and clears both drafts on a changed outcome.
    /// </summary>
    /// <returns><see langword="true"/> when the PIN changed.</returns>
    public async Task<bool> SavePinAsync(CancellationToken cancellationToken = default)
    {
        if (!newPin.Equals(confirmPin, StringComparison.Ordinal))
        {
            status = ProfileStringKeys.Mismatch;
            Refresh();
            return false;
        }

        // The same actor is both the one acting and the target, so this is always an own-PIN
        // change.
        UserActor actor = actors.BeginActionAs();
        UserAdministrationOutcome outcome = await administration.SetPinAsync(
            actor,
            actor.UserUid,
            newPin.AsMemory(),
            cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict == UserAdministrationVerdict.Accepted)
        {
            newPin = string.Empty;
            confirmPin = string.Empty;
            status = ProfileStringKeys.PinChanged;
        }
        else
        {
            status = OwnCredentialRefusalFor(outcome);
        }

        await LoadAsync(cancellationToken).ConfigureAwait(true);
        return outcome.Verdict == UserAdministrationVerdict.Accepted;
    }

    /// <summary>
    /// Single-flight wrapper around the default-policy save: a call arriving
    /// while an earlier save is still running waits for it before starting
    /// its own, and the claim is cleared once this call's save ends.
    /// </summary>
    public async Task<bool> ApplyPinAsDefaultAsync(
        CancellationToken cancellationToken = default)
    {
        // This is a loop rather than a single await. Once the awaited save ends, another waiting
        // caller may already have claimed the slot, so the check repeats until it is free.
        while (pinDefaultSave is { } active)
        {
            await active.ConfigureAwait(true);
        }

        Task<bool> save = SavePinAsDefaultAsync(cancellationToken);
        // The claim is taken synchronously after the wait, before any further await, so a caller
        // arriving meanwhile sees it and waits.
        pinDefaultSave = save;
        try
        {
            return await save.ConfigureAwait(true);
        }
        finally
        {
            // The slot is cleared only if it still holds this call's save, so a later claim is
            // never released by an earlier call.
            if (ReferenceEquals(pinDefaultSave, save))
            {
                pinDefaultSave = null;
            }
        }
    }

    /// <summary>
    /// Applies the PIN-as-default toggle for the current actor; the worker
    /// decides and its refusal is shown as a localised reason.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when there was nothing to save or the value
    /// changed; <see langword="false"/> when the change was refused.
    /// </returns>
    private async Task<bool> SavePinAsDefaultAsync(CancellationToken cancellationToken)
    {
        UserActor actor = actors.BeginActionAs();
        // When the toggle card is hidden there is nothing to persist, and the call counts as
        // success.
        if (!ShowsPinDefault)
        {
            return true;
        }

        Guid uid = actor.UserUid;
        // The persisted value is read off the UI thread. A missing person or an unchanged value
        // makes no service call and returns true, so toggling back and forth before applying costs
        // nothing.
        if (await Task.Run(() => users.Find(uid), cancellationToken).ConfigureAwait(true) is not { } current
            || current.PinAsDefault == pinAsDefault)
        {
            return true;
        }

        UserAdministrationOutcome outcome = await administration.SetPinAsDefaultAsync(
            actor,
            actor.UserUid,
            pinAsDefault,
            cancellationToken).ConfigureAwait(true);
        // The two PIN-default refusals get their own lines. Every other outcome falls through to
        // the shared refusal mapping.
        status = outcome.Verdict switch
        {
            UserAdministrationVerdict.Accepted => ProfileStringKeys.SignInMethodSaved,
            UserAdministrationVerdict.PinRequired => ProfileStringKeys.PinDefaultNeedsPin,
            UserAdministrationVerdict.PasswordRequired => ProfileStringKeys.PinDefaultNeedsPassword,
            _ => RefusalFor(outcome),
        };
        // Reloading picks up the persisted toggle and credential state. The status just set is
        // kept for the same reason as after a password save.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        return outcome.Verdict == UserAdministrationVerdict.Accepted;
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = Localiser.Text(ProfileStringKeys.Title);
        Intro = Localiser.Text(ProfileStringKeys.Intro);
        NameLabel = Localiser.Text(ProfileStringKeys.NameLabel);
        UsernameLabel = Localiser.Text(ProfileStringKeys.UsernameLabel);
        SignsInWithLabel = Localiser.Text(ProfileStringKeys.SignsInWithLabel);
        PasswordHeading = Localiser.Text(ProfileStringKeys.PasswordHeading);
        PasswordIntro = Localiser.Text(ProfileStringKeys.PasswordIntro);
        NewPasswordLabel = Localiser.Text(ProfileStringKeys.NewPassword);
        ConfirmPasswordLabel = Localiser.Text(ProfileStringKeys.ConfirmPassword);
        SavePasswordLabel = Localiser.Text(ProfileStringKeys.SavePassword);
        PinHeading = Localiser.Text(ProfileStringKeys.PinHeading);
        PinIntro = Localiser.Text(ProfileStringKeys.PinIntro);
        NewPinLabel = Localiser.Text(ProfileStringKeys.NewPin);
        ConfirmPinLabel = Localiser.Text(ProfileStringKeys.ConfirmPin);
        SavePinLabel = Localiser.Text(ProfileStringKeys.SavePin);
        PinDefaultLabel = Localiser.Text(UsersStringKeys.SignInDefault);
        PinDefaultReason = Localiser.Text(UsersStringKeys.SignInDefaultNeedsPin);
        // Status holds a key rather than text, so a language change re-translates the current
        // line.
        Status = status is { } value ? Localiser.Text(value) : string.Empty;
        ReconcilePerson();
    }

    /// <summary>
    /// Carries the last read of the person onto the page: their name, username and the methods they sign in with,
    /// which credential cards show, and the stored PIN-as-default setting. Nothing read leaves the page blank.
    /// </summary>
    private void ReconcilePerson()
    {
        User? person = read?.Person;
        bool hasPassword = read?.HasPassword == true;
        hasPin = read?.HasPin == true;
        PersonName = person is null ? string.Empty
            : person.DisplayName.Length > 0 ? person.DisplayName
            : person.FullName.Length > 0 ? person.FullName : person.Username.Display;
        PersonUsername = person?.Username.Display ?? string.Empty;
        var methods = new List<string>(2);
        if (hasPassword) methods.Add(PasswordHeading);
        if (hasPin) methods.Add(PinHeading);
        PersonSignsInWith = string.Join(", ", methods);
        // Someone with no credential of their own cannot change one here; the owner sets it for them.
        MayChangeOwnCredentials = person is not null && (hasPassword || hasPin);
        ShowsCredentialsNote = person is not null && !MayChangeOwnCredentials;
        CredentialsNote = ShowsCredentialsNote ? Localiser.Text(ProfileStringKeys.AskOwner) : string.Empty;
        // The PIN-as-default choice means something only beside a password to fall back on.
        ShowsPinDefault = person is not null && hasPassword;
        // The stored value is taken unless a save of the toggle is still on its way.
        if (person is not null && pinDefaultSave is null) pinAsDefault = person.PinAsDefault;
    }

    /// <summary>
    /// A refusal's localised reason; falls back to the generic line for an
    /// outcome this card has no specific words for.
    /// </summary>
    private static ResourceKey RefusalFor(UserAdministrationOutcome outcome) =>
        outcome switch
        {
            { Verdict: UserAdministrationVerdict.NotCoordinator } => ProfileStringKeys.ChangeOnMasterPc,
            { CredentialVerdict: CredentialVerdict.RejectedTooShort } => ProfileStringKeys.PasswordTooShort,
            { CredentialVerdict: CredentialVerdict.RejectedReusedPassword } => ProfileStringKeys.PasswordReused,
            { CredentialVerdict: CredentialVerdict.RejectedWrongFormat } => ProfileStringKeys.PinWrongLength,
            { CredentialVerdict: CredentialVerdict.RejectedWeakPin } => ProfileStringKeys.PinWrongLength,
            { CredentialVerdict: CredentialVerdict.RejectedEmpty } => ProfileStringKeys.RefusedEmpty,
            _ => ProfileStringKeys.RefusedOther,
        };

    /// <summary>
    /// Own credential refusal text: an unauthorized outcome asks the
    /// person to turn to the account's owner; any other refusal uses
    /// <see cref="RefusalFor"/>.
    /// </summary>
    private static ResourceKey OwnCredentialRefusalFor(UserAdministrationOutcome outcome) =>
        outcome.Verdict == UserAdministrationVerdict.PermissionDenied
            ? ProfileStringKeys.AskOwner
            : RefusalFor(outcome);

    /// <summary>
    /// The credentials that stand behind a person's sign-on at one read,
    /// together with the person itself and their own assigned role UIDs.
    /// </summary>
    private sealed record PersonRead(
        Guid Uid,
        User? Person,
        bool HasPassword,
        bool HasPin,
        IReadOnlyList<Guid> RoleUids);
}
