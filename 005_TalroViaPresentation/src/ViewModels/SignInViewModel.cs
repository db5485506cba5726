/*
 * Drives a sign-in page. It keeps the sign-in candidates in a dictionary keyed by Uid, builds
 * name-sorted display rows from them, and tracks the selected row, whether PIN or password entry
 * is active, and what has been typed. Selection can come from SelectedUser, Username or
 * MoveSelection; each change goes through Select, which resets the method and clears the typed
 * text. SubmitAsync and SignInWithPinAsync set IsBusy and call the authentication service. A
 * refused outcome goes to Show, which sets the refusal text. A successful one goes to AcceptAsync,
 * which runs the optional hand-over check, records the user in the PermissionSession and raises
 * SignedIn. An expired password swaps in the forced-change form, where ChangeCredentialAsync sets
 * a new password and then signs in with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The sign-in page: choose an account, then sign in with its PIN or its password. The page's one scripted key switches between the two when the account has both.</summary>
public sealed class SignInViewModel : LocalisedViewModel, IKeyboardScreen
{
    /// <summary>
    /// Within this class it only feeds PinName, which announces how many digits are expected.
    /// </summary>
    public const int PinLength = 4;

    /// <summary>
    /// These arrows are exposed unchanged as the UpKey and DownKey labels.
    /// </summary>
    private const string UpArrow = "↑";
    private const string DownArrow = "↓";

    private readonly ILocaliser _localiser;
    private readonly IAuthenticationService _authentication;
    private readonly PermissionSession _permissions;
    /// <summary>
    /// Read only by Show, to compute when a lockout ends if the outcome gives no end time.
    /// </summary>
    private readonly System.Func<System.DateTimeOffset> _effectiveNow;
    /// <summary>
    /// A factory rather than a formatter, so the current formatter is fetched each time a lockout
    /// time is formatted.
    /// </summary>
    private readonly System.Func<IValueFormatter> _formatter;
    /// <summary>
    /// Awaited with the account's Uid, the new password and the token; its outcome decides whether
    /// the change form shows a refusal or goes on to sign in.
    /// </summary>
    private readonly ForcedCredentialChange _changeForcedCredential;
    private readonly System.Action? _forgotPassword;
    /// <summary>
    /// The Uid of the lock's owner. It steers the preselection, LockedByLine and the name in
    /// RefuseHandOver's text.
    /// </summary>
    private readonly System.Guid? _lockedBy;
    /// <summary>
    /// When present, AcceptAsync awaits it after a successful authentication; a false result signs
    /// the user out again and leaves them on the page.
    /// </summary>
    private readonly SessionHandOver? _handOver;
    private readonly string _shopName;
    private readonly string _branchName;
    private readonly string? _registerName;
    /// <summary>
    /// Keyed by Uid. Every row in Users is built from these values, so any row's Uid can be used to
    /// index it.
    /// </summary>
    private readonly Dictionary<System.Guid, SignInCandidate> _candidates;

    /// <summary>
    /// Either null or one of the rows currently in Users; Resolve re-points it when the rows are
    /// rebuilt.
    /// </summary>
    private SignInUserRow? _selected;
    /// <summary>
    /// Only meaningful while an account is selected, because IsPinMode ANDs it with the selection.
    /// </summary>
    private bool _pinMode;
    /// <summary>
    /// The language Users was last built for; the rows are rebuilt only when the localiser's
    /// language differs from it.
    /// </summary>
    private object? _rowsLanguage;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _pin = string.Empty;
    /// <summary>
    /// The account whose expired password is being replaced. While it is set, IsSignInShowing is
    /// false.
    /// </summary>
    private System.Guid? _forcedChangeFor;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    /// <summary>
    /// Stored as a key rather than text, so Resolve can translate it again after a language change.
    /// </summary>
    private ResourceKey? _changeRefusal;
    private bool _busy;

    /// <summary>
    /// Every reference argument is checked except registerName, which may be null (the terminal
    /// line then uses a no-register text), and the optional trailing ones.
    /// </summary>
    public SignInViewModel(ILocaliser localiser, IAuthenticationService authentication,
        PermissionSession permissions, ISignInDirectory directory, string shopName, string branchName,
        string? registerName, System.Func<System.DateTimeOffset> effectiveNow, System.Func<IValueFormatter> formatter,
        ForcedCredentialChange changeForcedCredential, System.Action? forgotPassword = null,
        System.Guid? lockedBy = null, SessionHandOver? handOver = null,
        IReadOnlyList<SignInCandidate>? candidates = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(authentication);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(shopName);
        ArgumentNullException.ThrowIfNull(branchName);
        ArgumentNullException.ThrowIfNull(effectiveNow);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(changeForcedCredential);

        _localiser = localiser;
        // SwitchKey reads its label for the switch-user command from this object.
        PageKeys = new PageKeys(localiser, "signin", SalesCommand.SignInSwitchUser);
        _authentication = authentication;
        _permissions = permissions;
        _shopName = shopName;
        _branchName = branchName;
        _registerName = registerName;
        _effectiveNow = effectiveNow;
        _formatter = formatter;
        _changeForcedCredential = changeForcedCredential;
        _forgotPassword = forgotPassword;
        _lockedBy = lockedBy;
        _handOver = handOver;

        // The given candidates win over the directory's.
        IReadOnlyList<SignInCandidate> all = candidates ?? directory.Candidates();
        // ToDictionary throws if two candidates share a Uid.
        _candidates = all.ToDictionary(candidate => candidate.Uid);
        // Users must exist before Resolve runs, because Resolve replaces it with the sorted rows.
        Users = [];
        // Called here so that the texts and rows exist before the preselection below searches
        // Users.
        Resolve();

        // The preselected account: the lock's owner, otherwise the candidate who most recently signed in, otherwise the first row.
        SignInCandidate? last = all.Where(candidate => candidate.LastLoginAtEffectiveUtc is not null)
            .OrderByDescending(candidate => candidate.LastLoginAtEffectiveUtc).FirstOrDefault();
        // A lock owner who is not among the rows yields null and falls through to the most recent
        // sign-in.
        SignInUserRow? owner = lockedBy is { } ownerUid ? Users.FirstOrDefault(row => row.Uid == ownerUid) : null;
        // Users.First cannot miss, because the rows and the candidates come from the same list.
        // For example, with no lock and two candidates where B signed in after A, B is selected;
        // if nobody has signed in before, the first row by name is selected.
        owner ??= last is null ? Users.Count > 0 ? Users[0] : null : Users.First(row => row.Uid == last.Uid);
        if (owner is not null)
        {
            _selected = owner;
            // Fields are assigned directly rather than through Select, so neither Refresh nor
            // FocusRequested fires during construction.
            _pinMode = _candidates[owner.Uid].OffersPin;
            _username = _candidates[owner.Uid].Username;
        }
    }

    /// <summary><see cref="SignedIn"/> is raised on a successful sign-in; <see cref="PinRejected"/> when a PIN attempt is refused.</summary>
    public event System.EventHandler<SignedInEventArgs>? SignedIn;
    /// <summary>
    /// Raised for every failed PIN attempt, including a PIN that needs changing.
    /// </summary>
    public event System.EventHandler? PinRejected;
    /// <summary>
    /// Raised after a selection change, a method switch, a failed password attempt, a hand-over
    /// refusal, a cancelled change, and each time IsBusy drops back to false.
    /// </summary>
    public event System.EventHandler? FocusRequested;
    /// <summary>
    /// Raised before the optional forgot-password callback is invoked.
    /// </summary>
    public event System.EventHandler? ForgotPasswordRequested;

    /// <summary>
    /// These texts are empty until Resolve fills them, and Resolve sets them again on each later
    /// run.
    /// </summary>
    public string Title { get; private set; } = string.Empty;
    public string TerminalLabel { get; private set; } = string.Empty;
    public string LockedByLine { get; private set; } = string.Empty;
    public string ForgotPasswordLabel { get; private set; } = string.Empty;
    public string AskAdministratorLine { get; private set; } = string.Empty;
    public string ShopName => _shopName;
    public string UpKey { get; } = UpArrow;
    public string DownKey { get; } = DownArrow;
    public string ChooseWord { get; private set; } = string.Empty;
    public string SignInKey { get; private set; } = string.Empty;
    public string ClearKey { get; private set; } = string.Empty;
    public string ClearWord { get; private set; } = string.Empty;
    public string PasswordLabel { get; private set; } = string.Empty;
    public string SubmitLabel { get; private set; } = string.Empty;
    public string ShowPasswordLabel { get; private set; } = string.Empty;
    public string HidePasswordLabel { get; private set; } = string.Empty;
    public string CapsLockText { get; private set; } = string.Empty;
    /// <summary>
    /// Built from the default credential policy, not from any account's own settings.
    /// </summary>
    public IInputRule PasswordRule { get; } = InputRules.Password(CredentialPolicy.Default);
    /// <remarks>Empty until an attempt has been refused.</remarks>
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>
    /// Texts for the forced-change form; ChangeRefusal is empty while _changeRefusal is null.
    /// </summary>
    public string ChangeTitle { get; private set; } = string.Empty;
    public string ChangeIntro { get; private set; } = string.Empty;
    public string NewPasswordLabel { get; private set; } = string.Empty;
    public string ConfirmPasswordLabel { get; private set; } = string.Empty;
    public string ChangeSubmitLabel { get; private set; } = string.Empty;
    public string ChangeCancelLabel { get; private set; } = string.Empty;
    public string ChangeRefusal { get; private set; } = string.Empty;
    public string CheckingLine { get; private set; } = string.Empty;

    /// <summary>Every account that can sign in here, in name order.</summary>
    public IReadOnlyList<SignInUserRow> Users { get; private set; }

    public SignInUserRow? SelectedUser
    {
        get => _selected;
        // Null and the already selected row are both ignored, so the view cannot clear the
        // selection through this setter.
        set { if (value is not null && value != _selected) Select(value); }
    }

    /// <summary>Typing an exact, known username selects its row and switches to that account's method; an unknown name selects nothing.</summary>
    public string Username
    {
        get => _username;
        set
        {
            // A null value is treated as an empty string.
            _username = value ?? string.Empty;
            // The match ignores case, so "ANNA" selects an account whose username is "anna".
            SignInCandidate? match = _candidates.Values.FirstOrDefault(candidate =>
                candidate.Username.Equals(_username, System.StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                // An unknown name clears the selection and any typed secret but keeps the text. A
                // later password submit then authenticates by this username instead of by Uid.
                if (_selected is not null)
                {
                    _selected = null;
                    ClearTyped();
                    Refresh();
                }
                return;
            }

            // Typing the name of the account that is already selected leaves it alone, so the
            // typed secret and the mode survive; Select would overwrite _username with the stored
            // spelling.
            if (_selected?.Uid != match.Uid)
                Select(Users.First(row => row.Uid == match.Uid));
        }
    }

    public string SelectedName => _selected?.DisplayName ?? string.Empty;
    public string SelectedRole => _selected?.Role ?? string.Empty;
    public string SelectedInitials => _selected?.Initials ?? string.Empty;

    public bool HasSelection => _selected is not null;
    /// <summary>
    /// With no selection this is false, so the page falls back to password mode.
    /// </summary>
    public bool IsPinMode => _selected is not null && _pinMode;
    public bool IsPasswordMode => !IsPinMode;
    /// <summary>
    /// True only when the selected account offers a PIN and also has a password.
    /// </summary>
    public bool CanSwitchMethod => _selected is { } row && _candidates[row.Uid] is { } candidate
        && candidate.OffersPin && candidate.HasPassword;
    public string SwitchLabel => CanSwitchMethod
        ? _localiser.Text(IsPinMode ? SignInStringKeys.UsePassword : SignInStringKeys.UsePin)
        : string.Empty;
    public bool ShowsSignIn => HasSelection && IsPasswordMode;

    // The forgotten-password path is offered to administrators only; any other account is pointed at one.
    public bool IsAdministratorSelected => _selected is not null && _candidates[_selected.Uid].IsAdministrator;
    public bool ShowsForgotPassword => HasSelection && IsAdministratorSelected;
    public bool ShowsAskAdministrator => HasSelection && !IsAdministratorSelected;

    public PageKeys PageKeys { get; }
    public string SwitchKey => PageKeys.Label(SalesCommand.SignInSwitchUser);

    /// <summary>
    /// For example, after two digits have been typed this fills "length" with 4 and "entered" with
    /// 2.
    /// </summary>
    public string PinName => _localiser.Text(AccessStringKeys.PinAccessible, new Dictionary<string, string>
    {
        ["length"] = PinLength.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["entered"] = _pin.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
    });

    public bool HasRefusal => Refusal.Length > 0;

    public string Pin
    {
        get => _pin;
        set
        {
            // The value is captured before the change so that HasTyped is notified only when it
            // actually flips.
            bool hadTyped = HasTyped;
            _pin = value ?? string.Empty;
            NotifyTyping(hadTyped, also: nameof(PinName));
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            bool hadTyped = HasTyped;
            _password = value ?? string.Empty;
            NotifyTyping(hadTyped, also: null);
        }
    }

    /// <summary>
    /// Looks only at the field for the active method; text in the other field does not count.
    /// </summary>
    public bool HasTyped => (IsPinMode ? _pin : _password).Length > 0;

    /// <summary>The sign-in form is showing; while an expired password is being replaced, the change form takes its place.</summary>
    public bool IsSignInShowing => _forcedChangeFor is null;

    /// <summary>
    /// These setters raise no notifications; the values are read only when ChangeCredentialAsync
    /// runs.
    /// </summary>
    public string NewPassword { get => _newPassword; set => _newPassword = value ?? string.Empty; }
    public string ConfirmPassword { get => _confirmPassword; set => _confirmPassword = value ?? string.Empty; }
    public bool HasChangeRefusal => ChangeRefusal.Length > 0;

    /// <summary>One attempt at a time. Leaving the busy state asks for focus again.</summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Every toggle refreshes the page; only the transition to false asks for focus.
            _busy = value;
            Refresh();
            if (!value)
                FocusRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public void MoveSelection(int step)
    {
        if (Users.Count == 0 || _busy)
            return;
        // With no selection the index is -1, so a step of +1 or -1 clamps to 0 and selects the
        // first row.
        int index = _selected is null ? -1 : IndexOf(_selected);
        // The result is clamped to the ends instead of wrapping. With three rows and the last
        // selected, a step of +1 stays at index 2 and nothing is reselected.
        int next = System.Math.Clamp(index + step, 0, Users.Count - 1);
        if (next != index)
            Select(Users[next]);
    }

    /// <summary>Has no effect unless the selected account has both a PIN and a password; otherwise flips which of the two is asked for.</summary>
    public void SwitchMethod()
    {
        if (!CanSwitchMethod || _busy)
            return;
        // Both fields and any refusal are cleared, so a secret typed for one method never carries
        // over to the other.
        _pinMode = !_pinMode;
        ClearTyped();
        Refusal = string.Empty;
        Refresh();
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Clears whatever has been typed; does nothing while the field is empty.</summary>
    public void Clear()
    {
        // Also ignored while an attempt is in progress.
        if (!HasTyped || _busy)
            return;
        ClearTyped();
        Refusal = string.Empty;
        Refresh();
    }

    public void ForgotPassword()
    {
        // Neither the busy state nor the administrator check is consulted here.
        ForgotPasswordRequested?.Invoke(this, System.EventArgs.Empty);
        _forgotPassword?.Invoke();
    }

    /// <summary>One attempt with the typed password, against the selected account or else the typed username. A success raises <see cref="SignedIn"/>; an expired password opens the change form.</summary>
    public async Task<AuthenticationVerdict> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // A second call while an attempt runs returns at once and changes no state.
        if (IsBusy)
            return AuthenticationVerdict.Refused;
        IsBusy = true;
        try
        {
            AuthenticationOutcome outcome = await AuthenticateWithPasswordAsync(_password, cancellationToken);
            if (outcome.Verdict == AuthenticationVerdict.ChangeRequired)
            {
                // The credential was right but has expired: end the exchange and ask for a new one.
                await _authentication.SignOutAsync(cancellationToken);
                BeginForcedChange(outcome.UserUid);
                // ChangeRequired is neither Locked nor Refused, so Show picks the generic text for
                // that verdict.
                Show(outcome, CredentialMethod.Password);
                return outcome.Verdict;
            }
            // A success that carries no Uid is treated as a refusal.
            if (!outcome.Succeeded || outcome.UserUid is not { } uid)
            {
                Show(outcome, CredentialMethod.Password);
                FocusRequested?.Invoke(this, System.EventArgs.Empty);
                return outcome.Verdict;
            }
            await AcceptAsync(uid, CredentialMethod.Password, cancellationToken);
            return outcome.Verdict;
        }
        finally
        {
            // Runs on every path, including exceptions. The password is wiped before IsBusy drops,
            // and dropping IsBusy refreshes the page and requests focus.
            _password = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>One attempt with the typed PIN against the selected account; a refusal raises <see cref="PinRejected"/>.</summary>
    public async Task<AuthenticationVerdict> SignInWithPinAsync(CancellationToken cancellationToken = default)
    {
        // Without a selection there is no account to check the PIN against, so it is refused
        // outright.
        if (IsBusy || _selected is not { } row)
            return AuthenticationVerdict.Refused;
        IsBusy = true;
        try
        {
            AuthenticationOutcome outcome = await _authentication.SignInAsync(row.Uid, CredentialMethod.Pin, _pin.AsMemory(), cancellationToken);
            // A PIN that needs changing is signed out and reported like a refusal; the change form
            // is not opened for PINs.
            if (outcome.Verdict == AuthenticationVerdict.ChangeRequired)
            {
                await _authentication.SignOutAsync(cancellationToken);
                Show(outcome, CredentialMethod.Pin);
                PinRejected?.Invoke(this, System.EventArgs.Empty);
                return outcome.Verdict;
            }
            if (!outcome.Succeeded || outcome.UserUid is not { } uid)
            {
                Show(outcome, CredentialMethod.Pin);
                PinRejected?.Invoke(this, System.EventArgs.Empty);
                return outcome.Verdict;
            }
            await AcceptAsync(uid, CredentialMethod.Pin, cancellationToken);
            return outcome.Verdict;
        }
        finally
        {
            // Cleared on every path, like the password in SubmitAsync.
            _pin = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>Checks the confirmation, changes the expired password, then signs in with the new one. Refusals are shown inline.</summary>
    public async Task<AuthenticationVerdict> ChangeCredentialAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy || _forcedChangeFor is not { } uid)
            return AuthenticationVerdict.Refused;
        // Compared ordinally, before the busy flag is set, so a mismatch never reaches the
        // delegate.
        if (_newPassword != _confirmPassword)
        {
            _changeRefusal = SignInStringKeys.ChangeMismatch;
            Refresh();
            return AuthenticationVerdict.Refused;
        }
        IsBusy = true;
        try
        {
            UserAdministrationOutcome changed = await _changeForcedCredential(uid, _newPassword.AsMemory(), cancellationToken);
            if (changed.Verdict != UserAdministrationVerdict.Accepted)
            {
                // Any credential verdict without a specific text, including an administration
                // refusal that has no credential problem, shows the general refusal.
                _changeRefusal = changed.CredentialVerdict switch
                {
                    CredentialVerdict.TooShort => SignInStringKeys.ChangeTooShort,
                    CredentialVerdict.Reused => SignInStringKeys.ChangeReused,
                    CredentialVerdict.Empty => SignInStringKeys.ChangeEmpty,
                    _ => SignInStringKeys.ChangeRefused,
                };
                Refresh();
                return AuthenticationVerdict.Refused;
            }

            // Goes through the same helper as SubmitAsync, so it uses the selected row's Uid, or
            // the typed username when nothing is selected.
            AuthenticationOutcome outcome = await AuthenticateWithPasswordAsync(_newPassword, cancellationToken);
            if (!outcome.Succeeded || outcome.UserUid is not { } newUid)
            {
                // The new password did not sign in: leave the change form and show the attempt's own verdict.
                EndForcedChange();
                Show(outcome, CredentialMethod.Password);
                return outcome.Verdict;
            }
            // The change form is closed before AcceptAsync, so a refused hand-over shows its
            // refusal on the sign-in form.
            EndForcedChange();
            await AcceptAsync(newUid, CredentialMethod.Password, cancellationToken);
            return outcome.Verdict;
        }
        finally
        {
            // Both new-password fields are wiped on every path, whether the change succeeded,
            // failed or threw.
            _newPassword = string.Empty;
            _confirmPassword = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>Back to signing in, with the same account still selected.</summary>
    public void CancelChange()
    {
        // Only the change state is reset; the selection and the refusal from the expired attempt
        // stay.
        EndForcedChange();
        Refresh();
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }

    protected override void Resolve()
    {
        ChangeTitle = _localiser.Text(SignInStringKeys.ChangeTitle);
        ChangeIntro = _localiser.Text(SignInStringKeys.ChangeIntro);
        NewPasswordLabel = _localiser.Text(SignInStringKeys.ChangeNewPassword);
        ConfirmPasswordLabel = _localiser.Text(SignInStringKeys.ChangeConfirmPassword);
        ChangeSubmitLabel = _localiser.Text(SignInStringKeys.ChangeSubmit);
        ChangeCancelLabel = _localiser.Text(SignInStringKeys.ChangeCancel);
        // The stored key is translated each time, so a language change retranslates a refusal that
        // is already showing.
        ChangeRefusal = _changeRefusal is not null ? _localiser.Text(_changeRefusal.Value) : string.Empty;
        Title = _localiser.Text(SignInStringKeys.Title);
        CheckingLine = _localiser.Text(SignInStringKeys.Checking);
        PasswordLabel = _localiser.Text(SignInStringKeys.Password);
        SubmitLabel = _localiser.Text(SignInStringKeys.Submit);
        ForgotPasswordLabel = _localiser.Text(SignInStringKeys.ForgotPassword);
        AskAdministratorLine = _localiser.Text(SignInStringKeys.AskYourAdministrator);
        ChooseWord = _localiser.Text(AccessStringKeys.KeyChoose);
        ClearWord = _localiser.Text(AccessStringKeys.KeyClear);
        SignInKey = _localiser.Text(SignInStringKeys.KeyEnter);
        ClearKey = _localiser.Text(SignInStringKeys.KeyEscape);
        ShowPasswordLabel = _localiser.Text(AccessStringKeys.ShowPassword);
        HidePasswordLabel = _localiser.Text(AccessStringKeys.HidePassword);
        CapsLockText = _localiser.Text(AccessStringKeys.CapsLockOn);
        TerminalLabel = _localiser.Text(SignInStringKeys.Terminal, new Dictionary<string, string>
        {
            ["branch"] = _branchName,
            ["register"] = _registerName ?? _localiser.Text(SignInStringKeys.TerminalNoRegister),
        });
        // Empty when there is no lock or its owner is not among the candidates.
        LockedByLine = _lockedBy is { } lockedBy && _candidates.TryGetValue(lockedBy, out SignInCandidate? owner)
            ? _localiser.Text(SignInStringKeys.LockedBy, new Dictionary<string, string> { ["name"] = owner.DisplayName })
            : string.Empty;
        // Rows hold localised role names, so they are rebuilt only when the language changes, not
        // on every Resolve.
        if (!object.Equals(_rowsLanguage, _localiser.Language))
        {
            _rowsLanguage = _localiser.Language;
            var list = new List<SignInUserRow>();
            list.AddRange(_candidates.Values.Select(Describe)
                .OrderBy(row => row.DisplayName, System.StringComparer.CurrentCultureIgnoreCase));
            Users = list.AsReadOnly();
            // The rebuilt rows are new objects, so the selection is looked up again by Uid.
            if (_selected is not null)
                _selected = Users.FirstOrDefault(row => row.Uid == _selected.Uid);
        }
    }

    /// <summary>An account's role names, with "Administrator" put first for an administrator who does not already have it.</summary>
    private SignInUserRow Describe(SignInCandidate candidate)
    {
        // The candidate's list is copied, so inserting the administrator role does not change the
        // candidate.
        var roles = candidate.RoleNames.ToList();
        if (candidate.IsAdministrator)
        {
            string administrator = _localiser.Text(SignInStringKeys.RoleAdministrator);
            // For example, an administrator whose roles are just "Cashier" is shown as
            // "Administrator, Cashier" (using the localised word); if the word is already present
            // in any letter case, nothing is added.
            if (!roles.Contains(administrator, System.StringComparer.CurrentCultureIgnoreCase))
                roles.Insert(0, administrator);
        }
        return new SignInUserRow(
            candidate.Uid,
            candidate.DisplayName,
            roles.Count > 0 ? string.Join(", ", roles) : _localiser.Text(SignInStringKeys.RoleNone),
            TextInitials.From(candidate.DisplayName));
    }

    private int IndexOf(SignInUserRow row)
    {
        // Rows are matched by Uid rather than by reference, so a row from an earlier build is
        // still found.
        for (int index = 0; index < Users.Count; index++)
            if (Users[index].Uid == row.Uid)
                return index;
        return -1;
    }

    private void Select(SignInUserRow row)
    {
        _selected = row;
        // Replaces whatever was typed with the candidate's stored username.
        _username = _candidates[row.Uid].Username;
        _pinMode = _candidates[row.Uid].OffersPin; // a newly selected account opens on its PIN whenever it offers one.
        ClearTyped();
        Refusal = string.Empty;
        Refresh();
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Whatever is typed disappears, in both boxes.</summary>
    private void ClearTyped()
    {
        _pin = string.Empty;
        _password = string.Empty;
    }

    /// <remarks>Notifies <c>HasTyped</c> when it changes, and the extra property named by <paramref name="also"/>.</remarks>
    private void NotifyTyping(bool hadTyped, string? also)
    {
        if (hadTyped != HasTyped)
            Notify(nameof(HasTyped));
        if (also is not null)
            Notify(also);
    }

    /// <summary>Signs in the selected account with a password; without a selection, tries the typed username.</summary>
    private System.Threading.Tasks.Task<AuthenticationOutcome> AuthenticateWithPasswordAsync(string password, CancellationToken cancellationToken) =>
        _selected is { } row
            ? _authentication.SignInAsync(row.Uid, CredentialMethod.Password, password.AsMemory(), cancellationToken)
            : _authentication.AuthenticateWithPasswordAsync(_username, password.AsMemory(), cancellationToken);

    private void Show(AuthenticationOutcome outcome, CredentialMethod method)
    {
        bool isPin = method == CredentialMethod.Pin;
        if (outcome.Verdict == AuthenticationVerdict.Locked) // a locked account shows the time the lockout ends
        {
            // The end time comes from the outcome's own lockout end if it has one. Otherwise it is
            // now plus the outcome's window, or plus the default policy window when the outcome
            // gives none.
            System.DateTimeOffset until = outcome.LockedUntilEffectiveUtc ?? _effectiveNow().Add(outcome.LockoutWindow ?? CredentialPolicy.Default.LockoutWindow);
            Refusal = _localiser.Text(SignInStringKeys.LockedOut, new Dictionary<string, string>
            {
                ["time"] = _formatter().TimeOf(until),
            });
        }
        // A refusal against a selected account says how many attempts remain, when that is known.
        else if (outcome.Verdict == AuthenticationVerdict.Refused && _selected is not null)
        {
            // The count chooses the plural form. The minutes are rounded up with a floor of one: a
            // 90-second window reads as 2, and an absent or zero window reads as 1.
            Refusal = outcome.AttemptsRemaining is { } remaining
                ? _localiser.Plural(isPin ? SignInStringKeys.WrongPin : SignInStringKeys.WrongPassword, remaining, new Dictionary<string, string>
                {
                    ["count"] = remaining.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["minutes"] = System.Math.Max(1, (long)System.Math.Ceiling((outcome.LockoutWindow ?? System.TimeSpan.Zero).TotalMinutes))
                        .ToString(System.Globalization.CultureInfo.InvariantCulture),
                })
                : _localiser.Text(isPin ? SignInStringKeys.WrongPinPlain : SignInStringKeys.WrongPasswordPlain);
        }
        else
        {
            // This covers every other verdict, and also refusals made through the username path
            // where nothing is selected.
            Refusal = _localiser.Text(SignInStringKeys.Refusal(outcome.Verdict));
        }
        Refresh();
    }

    /// <summary>Shows that the switch to another user was refused, naming the lock's owner when known.</summary>
    public void RefuseHandOver()
    {
        // The name is left empty when there is no lock or its owner is not a known candidate.
        Refusal = _localiser.Text(SignInStringKeys.SwitchRefusedCartOpen, new Dictionary<string, string>
        {
            ["name"] = _lockedBy is { } lockedBy && _candidates.TryGetValue(lockedBy, out SignInCandidate? owner)
                ? owner.DisplayName : string.Empty,
        });
        Refresh();
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }

    private void BeginForcedChange(System.Guid? userUid)
    {
        // A null Uid leaves the sign-in form showing.
        _forcedChangeFor = userUid;
        _changeRefusal = null;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
    }

    private void EndForcedChange()
    {
        // The typed new-password fields are not touched here; ChangeCredentialAsync wipes them in
        // its finally block.
        _forcedChangeFor = null;
        _changeRefusal = null;
    }

    /// <remarks>A refused hand-over signs the user out again and stays on the page; otherwise the user is signed in and <see cref="SignedIn"/> is raised.</remarks>
    private async System.Threading.Tasks.Task AcceptAsync(System.Guid userUid, CredentialMethod method, CancellationToken cancellationToken)
    {
        // The hand-over check runs after authentication succeeded, so a refusal has to sign the
        // service out again.
        if (_handOver is not null && !await _handOver(userUid, cancellationToken))
        {
            await _authentication.SignOutAsync(cancellationToken);
            RefuseHandOver();
            return;
        }
        // The permission session is told only after the hand-over check has passed.
        _permissions.SignIn(userUid);
        // The flag is set only for a password sign-in by a known candidate whose default method is
        // PIN but who has no PIN yet; it travels with SignedIn to the handler.
        bool forcedChange = method == CredentialMethod.Password && _candidates.TryGetValue(userUid, out SignInCandidate? candidate)
            && candidate is { PinAsDefault: true, HasPin: false };
        Refusal = string.Empty;
        Refresh();
        SignedIn?.Invoke(this, new SignedInEventArgs(userUid, method, forcedChange));
    }
}
