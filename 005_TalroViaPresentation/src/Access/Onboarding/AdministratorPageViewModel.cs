using System;
using System.Globalization;
using TalroVia.Application.Input;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access.Onboarding
{
    /// <summary>
    /// The first administrator.
    ///
    /// This page is the reason the Google page comes first: the Google email is already
    /// known and shown read-only, so the owner is asked only for the human at that
    /// account and for the two secrets the POS signs in with.
    ///
    /// PIN-as-default is deliberately optional. Offering it to every administrator in a
    /// first-run sentence would have taught people to say yes at the moment a says-yes
    /// button appears, so it waits behind a consequence that names the account.
    /// </summary>
    public sealed partial class AdministratorPageViewModel : AccessPageViewModel
    {
        public const int PinLength = 4;

        public const int MinimumPasswordLength = 8;

        private readonly bool _returning;
        private readonly bool _credentialsKept;
        private readonly string _administratorName;
        private bool _pinAsDefault;
        private string? _generalMessage;

        /// <summary>
        /// A returning administrator is outside the numbered steps, so 0 hides the step line.
        /// </summary>
        /// <summary>
        /// The administrator form for the page the flow is on: the first administrator of a new
        /// business, or (on the returning page) this computer's administrator with its name. A
        /// password and PIN already prepared in this flow are kept, so the fields may stay empty.
        /// </summary>
        public AdministratorPageViewModel(IAccessSetupFlow flow, ILocaliser localiser)
            : base(flow, localiser)
        {
            AccessSetupState state = flow.Current;
            _returning = state.Page == AccessPage.AdministratorReturning;
            _credentialsKept = state.PasswordHash is not null && state.PinHash is not null && state.IdempotencyKey is not null;
            _administratorName = state.KnownBusiness?.AdministratorDisplayName
                ?? state.Profile?.OwnerName
                ?? string.Empty;
            _pinAsDefault = state.PinAsDefault;

            this.Username = new InputField(InputRules.For(InputKind.Username), localiser, isRequired: true)
            {
                Text = state.AdministratorUsername ?? state.KnownBusiness?.AdministratorUsername ?? string.Empty,
            };
            this.Password = new InputField(InputRules.Password(CredentialPolicy.Default, settingNew: true), localiser, isRequired: !_credentialsKept);
            this.ConfirmPassword = new InputField(InputRules.Password(CredentialPolicy.Default, settingNew: true), localiser, isRequired: !_credentialsKept);
            this.ConfirmPassword.Confirms = this.Password;
            this.Pin = new InputField(InputRules.Pin(CredentialPolicy.Default, settingNew: true), localiser, isRequired: !_credentialsKept);
            this.ConfirmPin = new InputField(InputRules.Pin(CredentialPolicy.Default, settingNew: true), localiser, isRequired: !_credentialsKept);
            this.ConfirmPin.Confirms = this.Pin;
            this.ComputerName = new InputField(AccessComputerName.Rule, localiser, isRequired: _returning)
            {
                Text = state.ComputerName ?? string.Empty,
            };
            this.Resolve();
        }

        public override int CurrentStep => _returning ? 0 : 5;

        /// <summary>
        /// True when the Google account is already a recorded administrator. The screen
        /// offers access to the existing POS and never takes the administrator proof —
        /// changing credentials is Forgot-password-1's job, behind its own proof.
        /// </summary>
        public bool IsReturning => _returning;

        public InputField Username { get; }

        public InputField Password { get; }

        public InputField ConfirmPassword { get; }

        public InputField Pin { get; }

        public InputField ConfirmPin { get; }

        public InputField ComputerName { get; }

        public bool ShowsComputerName => _returning;

        public string ComputerNameLabel => this.Text(AccessOnboardingStringKeys.ComputerName);

        public string ComputerNamePlaceholder => this.Text(AccessOnboardingStringKeys.ComputerNamePlaceholder);

        public int UsernameColumnSpan => _returning ? 1 : 2;

        public string Heading => this.Text(_credentialsKept
            ? AccessOnboardingStringKeys.AdminHeadingKept
            : AccessOnboardingStringKeys.AdminHeading);

        public string Lede
        {
            get
            {
                if (!_credentialsKept)
                {
                    return this.Text(AccessOnboardingStringKeys.AdminLede);
                }

                return this.Text(AccessOnboardingStringKeys.AdminLedeKept) + " "
                    + this.Text(AccessOnboardingStringKeys.AdminCredentialsKept);
            }
        }

        public string PrimaryLabel => this.Text(_returning
            ? AccessOnboardingStringKeys.Continue
            : AccessOnboardingStringKeys.AdminFinish);

        public string GoogleAccountLabel => this.Text(AccessOnboardingStringKeys.AdminGoogleAccount);

        public string GoogleAccount => this.Flow.Current.GoogleEmail ?? string.Empty;

        public string UseOtherGoogleLabel => this.Text(AccessOnboardingStringKeys.AdminUseOtherGoogle);

        public string NameLabel => this.Text(AccessOnboardingStringKeys.AdminName);

        public string AdministratorName => _administratorName;

        public string ChangeNameLabel => _returning
            ? string.Empty
            : this.Text(AccessOnboardingStringKeys.AdminChangePrevious);

        public string UsernameLabel => this.Required(AccessOnboardingStringKeys.AdminUsername);

        public string UsernameName => this.Text(AccessOnboardingStringKeys.AdminUsername);

        public bool KeepsCredentials => _credentialsKept;

        public string UsernameHint => _returning
            ? this.Text(AccessOnboardingStringKeys.AdminUsernameReturningHint)
            : string.Empty;

        public string PasswordLabel => this.RequiredUnlessKept(_returning
            ? AccessOnboardingStringKeys.AdminNewPassword
            : AccessOnboardingStringKeys.AdminPassword);

        public string PasswordName => this.Text(_returning
            ? AccessOnboardingStringKeys.AdminNewPassword
            : AccessOnboardingStringKeys.AdminPassword);

        public string ConfirmPasswordLabel => this.RequiredUnlessKept(AccessOnboardingStringKeys.AdminPasswordConfirm);

        public string ConfirmPasswordName => this.Text(AccessOnboardingStringKeys.AdminPasswordConfirm);

        public string ShowPasswordLabel => this.Text(AccessStringKeys.ShowPassword);

        public string HidePasswordLabel => this.Text(AccessStringKeys.HidePassword);

        public string CapsLockText => this.Text(AccessStringKeys.CapsLockOn);

        public string PinLabel => this.RequiredUnlessKept(_returning
            ? AccessOnboardingStringKeys.AdminNewPin
            : AccessOnboardingStringKeys.AdminPin);

        /// <summary>
        /// The accessible name reports how many of the four digits have been entered, for example
        /// "2 of 4".
        /// </summary>
        public string PinName => this.Text(
            AccessStringKeys.PinAccessible,
            ("length", PinLength.ToString(CultureInfo.InvariantCulture)),
            ("entered", this.Pin.Text.Length.ToString(CultureInfo.InvariantCulture)));

        public string ConfirmPinLabel => this.RequiredUnlessKept(AccessOnboardingStringKeys.AdminPinConfirm);

        public string ConfirmPinName => this.Text(
            AccessStringKeys.PinAccessible,
            ("length", PinLength.ToString(CultureInfo.InvariantCulture)),
            ("entered", this.ConfirmPin.Text.Length.ToString(CultureInfo.InvariantCulture)));

        public string PinHint => this.Text(AccessOnboardingStringKeys.AdminPinHint);

        public string PinDefaultLabel => this.Text(AccessOnboardingStringKeys.AdminPinDefault);

        public bool PinAsDefault
        {
            get => _pinAsDefault;
            set
            {
                if (_pinAsDefault != value)
                {
                    _pinAsDefault = value;
                    this.Notify(nameof(PinAsDefault));
                    this.Notify(nameof(ShowsConsequence));
                }
            }
        }

        public bool ShowsConsequence => _pinAsDefault;

        /// <summary>
        /// States what turning the PIN off will mean — the one sentence that makes this
        /// a choice rather than a default.
        /// </summary>
        public string Consequence => this.Text(
            AccessOnboardingStringKeys.AdminPinDefaultConsequence,
            ("name", _administratorName));

        /// <summary>
        /// Set when neither field could be refused specifically — the message carrying
        /// a general refusal instead.
        /// </summary>
        public string? GeneralMessage
        {
            get => _generalMessage;
            private set
            {
                if (!string.Equals(_generalMessage, value, StringComparison.Ordinal))
                {
                    _generalMessage = value;
                    this.Notify(nameof(GeneralMessage));
                    this.Notify(nameof(HasGeneralMessage));
                }
            }
        }

        public bool HasGeneralMessage => !string.IsNullOrEmpty(_generalMessage);

        /// <summary>
        /// Opens the username field with a refusal under it. Used when another computer
        /// has taken the name during the recheck — the password typed next to it stays
        /// valid, so only the name is disturbed.
        /// </summary>
        public void ShowUsernameRefused()
        {
            this.Username.Refuse(this.Text(AccessOnboardingStringKeys.AdminUsernameRefused));
            this.Username.RequestFocus();
        }

        /// <summary>
        /// Opens the computer-name field with whatever the Server would have said —
        /// already worded by the shared field rules every other surface quotes for the
        /// same answer.
        /// </summary>
        public void ShowComputerNameRefused()
        {
            this.ComputerName.Refuse(this.Text(AccessFinishingStringKeys.FieldRefused));
            this.ComputerName.RequestFocus();
        }

        public bool Continue()
        {
            // Clears any earlier general refusal so only this attempt's answer shows.
            this.GeneralMessage = null;

            // The computer name is checked first, and only on the returning screen where it is
            // shown.
            if (_returning && !InputForm.Check(this.ComputerName))
            {
                return false;
            }

            // With kept credentials and empty secret fields, the existing hashes are reused and no
            // secret is validated or read.
            if (_credentialsKept && !this.AnySecretTyped)
            {
                return this.ContinueWithKeptCredentials();
            }

            // Typing any secret while credentials are kept means remaking them, so all four secret
            // fields become required together.
            if (_credentialsKept)
            {
                this.SetSecretsRequired(true);
            }

            if (!InputForm.Check(this.Username, this.Password, this.ConfirmPassword, this.Pin, this.ConfirmPin))
            {
                return false;
            }

            // Secrets are passed as character arrays rather than strings.
            char[] password = this.Password.Text.ToCharArray();
            char[] pin = this.Pin.Text.ToCharArray();

            AccessAdministratorOutcome outcome = this.Flow.FinishAdministrator(
                this.Username.Text.Trim(),
                password,
                pin,
                _pinAsDefault,
                this.StagedComputerName);

            // Secrets are cleared before Navigated is raised, so the shell never sees the page
            // still holding them.
            if (outcome.Step is { Accepted: true } accepted)
            {
                this.ClearSecrets();
                this.RaiseNavigatedIf(accepted);
                return true;
            }

            this.ShowRefusal(outcome);
            return false;
        }

        /// <summary>
        /// Signs in without remaking them, naming the computer in the same press when
        /// the page carries the low-risk field. The password and PIN fields stay empty
        /// and out of validation for the whole exchange — nothing they hold is read,
        /// and the access token the Server mints is the only thing that travels.
        /// </summary>
        private bool ContinueWithKeptCredentials()
        {
            if (!InputForm.Check(this.Username))
            {
                return false;
            }

            AccessSetupState current = this.Flow.Current;
            // Reuses the stored hashes and idempotency key; the key is expected to be present
            // whenever credentials are kept.
            AccessStep step = this.Apply(new AccessFlowEvent.AdministratorEntered(
                this.Username.Text.Trim(),
                current.PasswordHash,
                current.PinHash,
                _pinAsDefault,
                current.IdempotencyKey!.Value,
                this.StagedComputerName));

            if (step.Accepted)
            {
                this.ClearSecrets();
                return true;
            }

            // Kept credentials have no field to blame, so any refusal is general.
            this.GeneralMessage = this.Text(AccessOnboardingStringKeys.AdminRefused);
            return false;
        }

        /// <summary>
        /// The name already submitted with this step's save, or <c>null</c> while the
        /// page cannot carry one — never an empty or padded value, which would blank
        /// the stored name instead of leaving it alone.
        /// </summary>
        private string? StagedComputerName => _returning ? this.ComputerName.Text : null;

        private bool AnySecretTyped =>
            this.Password.Text.Length is > 0
            || this.ConfirmPassword.Text.Length is > 0
            || this.Pin.Text.Length is > 0
            || this.ConfirmPin.Text.Length is > 0;

        private void SetSecretsRequired(bool required)
        {
            this.Password.IsRequired = required;
            this.ConfirmPassword.IsRequired = required;
            this.Pin.IsRequired = required;
            this.ConfirmPin.IsRequired = required;
        }

        /// <summary>
        /// Drops the secrets once the step has been taken. The project states this as
        /// expected even though the only way here is past the Server's answer — the
        /// Dashboard's bootstrap does the same, because a window still reading these
        /// after committing is how a POS ended up unusable.
        /// </summary>
        public void ClearSecrets()
        {
            this.Password.Clear();
            this.ConfirmPassword.Clear();
            this.Pin.Clear();
            this.ConfirmPin.Clear();
        }

        private void ShowRefusal(AccessAdministratorOutcome outcome)
        {
            UserAdministrationVerdict verdict = outcome.Verdict;
            // A taken or unusable username refuses only the username field, and the typed password
            // stays.
            if (verdict is UserAdministrationVerdict.UsernameInvalid or UserAdministrationVerdict.UsernameTaken)
            {
                this.ShowUsernameRefused();
                return;
            }

            if (verdict is UserAdministrationVerdict.CredentialRejected && outcome.CredentialVerdict == CredentialVerdict.PasswordTooWeak)
            {
                this.Password.Refuse(InputMessages.Text(
                    this.Localiser,
                    InputVerdict.Refuse(
                        InputProblem.TooAtLeast,
                        null,
                        Math.Max(MinimumPasswordLength, this.Flow.PasswordMinimumLength))));
                this.Password.RequestFocus();
                return;
            }

            // Any other refusal has no field to attach to, so it becomes the general message.
            this.GeneralMessage = this.Text(AccessOnboardingStringKeys.AdminRefused);
        }

        private string RequiredUnlessKept(ResourceKey label)
        {
            // With kept credentials the secret fields are optional, so their labels drop the
            // required marking.
            return _credentialsKept ? this.Text(label) : this.Required(label);
        }

        private string Required(ResourceKey label)
        {
            return this.Text(AccessOnboardingStringKeys.RequiredLabel, ("label", this.Text(label)));
        }
    }
}
