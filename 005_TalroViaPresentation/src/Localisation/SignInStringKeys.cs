using System;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the sign-in screen reads. Every string that screen shows is reached BEFORE anyone has
/// signed in, which is what fences this file away from the Setup-frame strings.
/// </summary>
public static class SignInStringKeys
{
    /// <summary>
    /// Maps a refusal verdict to its copy. A member added to <see cref="AuthenticationVerdict"/>
    /// without a matching branch here throws <see cref="ArgumentOutOfRangeException"/> rather than
    /// quietly inheriting a wrong meaning.
    /// </summary>
    public static ResourceKey Refusal(AuthenticationVerdict verdict) => verdict switch
    {
        // NoSuchIdentity and WrongCredential (PIN / Password) are one verdict value.
        AuthenticationVerdict.NoSuchIdentity => Failure,
        AuthenticationVerdict.LockedOut => LockedOut,
        AuthenticationVerdict.Suspended => Suspended,
        AuthenticationVerdict.Archived => Archived,
        AuthenticationVerdict.MustChangeCredential => MustChangeCredential,
        AuthenticationVerdict.PinSaltNotGranted => PinSaltNotGranted,
        AuthenticationVerdict.ChangeOnMasterPc => ChangeOnMasterPc,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict,
            "There is no refusal message for this verdict. Authenticated is a success; a member added to AuthenticationVerdict needs a catalog entry and a case here, because the alternative is one refusal rendered as another."),
    };

    /// <summary>The screen's name, read aloud by a screen reader.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("signin.title");

    /// <summary>The line that states where the till is looking.</summary>
    public static readonly ResourceKey Terminal = ResourceKey.For("signin.terminal");

    /// <summary>Shown when no register can be named.</summary>
    public static readonly ResourceKey TerminalNoRegister = ResourceKey.For("signin.terminal.no-register");

    /// <summary>The password box's label.</summary>
    public static readonly ResourceKey Password = ResourceKey.For("signin.password");

    /// <summary>The button the Enter key is bound to.</summary>
    public static readonly ResourceKey Submit = ResourceKey.For("signin.submit");

    /// <summary>Switches to password sign-in.</summary>
    public static readonly ResourceKey UsePassword = ResourceKey.For("signin.method.use_password");

    /// <summary>Switches to PIN sign-in.</summary>
    public static readonly ResourceKey UsePin = ResourceKey.For("signin.method.use_pin");

    /// <summary>The recovery path for a forgotten Administrator password.</summary>
    public static readonly ResourceKey ForgotPassword = ResourceKey.For("signin.help.forgot_password");

    /// <summary>The path for an employee who cannot sign in.</summary>
    public static readonly ResourceKey AskYourAdministrator = ResourceKey.For("signin.help.ask_administrator");

    /// <summary>The Administrator role's caption.</summary>
    public static readonly ResourceKey RoleAdministrator = ResourceKey.For("signin.role.administrator");

    /// <summary>The caption for an account with no role.</summary>
    public static readonly ResourceKey RoleNone = ResourceKey.For("signin.role.none");

    /// <summary>The Enter key's badge.</summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("signin.key.enter");

    /// <summary>The Escape key's badge.</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("signin.key.escape");

    /// <summary>Set while an attempt is in flight.</summary>
    public static readonly ResourceKey Checking = ResourceKey.For("signin.checking");

    /// <summary>A wrong PIN.</summary>
    public static readonly ResourceKey WrongPin = ResourceKey.For("signin.wrong_pin");

    /// <summary>A wrong password.</summary>
    public static readonly ResourceKey WrongPassword = ResourceKey.For("signin.wrong_password");

    /// <summary>A wrong PIN, plain wording.</summary>
    public static readonly ResourceKey WrongPinPlain = ResourceKey.For("signin.wrong_pin_plain");

    /// <summary>A wrong password, plain wording.</summary>
    public static readonly ResourceKey WrongPasswordPlain = ResourceKey.For("signin.wrong_password_plain");

    /// <summary>Prompts to set up a PIN.</summary>
    public static readonly ResourceKey SetPinPrompt = ResourceKey.For("signin.set_pin_prompt");

    /// <summary>
    /// The single message for the verdicts the till itself cannot tell apart — no such identity or
    /// a wrong credential. They are the same event to the person standing there, so they share one
    /// sentence.
    /// </summary>
    public static readonly ResourceKey Failure = ResourceKey.For("signin.failure");

    /// <summary><see cref="AuthenticationVerdict.LockedOut"/>.</summary>
    public static readonly ResourceKey LockedOut = ResourceKey.For("signin.locked-out");

    /// <summary><see cref="AuthenticationVerdict.Suspended"/>.</summary>
    public static readonly ResourceKey Suspended = ResourceKey.For("signin.suspended");

    /// <summary><see cref="AuthenticationVerdict.Archived"/>.</summary>
    public static readonly ResourceKey Archived = ResourceKey.For("signin.archived");

    /// <summary><see cref="AuthenticationVerdict.PinSaltNotGranted"/>.</summary>
    public static readonly ResourceKey PinSaltNotGranted = ResourceKey.For("signin.pin-not-set-up");

    /// <summary><see cref="AuthenticationVerdict.MustChangeCredential"/>.</summary>
    public static readonly ResourceKey MustChangeCredential = ResourceKey.For("signin.must-change-credential");

    /// <summary>The change screen's own heading.</summary>
    public static readonly ResourceKey ChangeTitle = ResourceKey.For("signin.change.title");

    /// <summary>The change screen's introduction.</summary>
    public static readonly ResourceKey ChangeIntro = ResourceKey.For("signin.change.intro");

    /// <summary>The new-password field's label.</summary>
    public static readonly ResourceKey ChangeNewPassword = ResourceKey.For("signin.change.new-password");

    /// <summary>The confirmation field's label.</summary>
    public static readonly ResourceKey ChangeConfirmPassword = ResourceKey.For("signin.change.confirm-password");

    /// <summary>The change screen's submit button.</summary>
    public static readonly ResourceKey ChangeSubmit = ResourceKey.For("signin.change.submit");

    /// <summary>The change screen's cancel button.</summary>
    public static readonly ResourceKey ChangeCancel = ResourceKey.For("signin.change.cancel");

    /// <summary>Shown against the confirmation field when the two entries do not match.</summary>
    public static readonly ResourceKey ChangeMismatch = ResourceKey.For("signin.change.mismatch");

    /// <summary>Shown below the fields when the entry is under the shop's minimum length.</summary>
    public static readonly ResourceKey ChangeTooShort = ResourceKey.For("signin.change.too-short");

    /// <summary>Shown when the entry matches the credential being replaced.</summary>
    public static readonly ResourceKey ChangeReused = ResourceKey.For("signin.change.reused");

    /// <summary>Shown when a field is empty at submit.</summary>
    public static readonly ResourceKey ChangeEmpty = ResourceKey.For("signin.change.empty");

    /// <summary>Shown when the shop's database would not accept the change.</summary>
    public static readonly ResourceKey ChangeRefused = ResourceKey.For("signin.change.refused");

    /// <summary><see cref="AuthenticationVerdict.ChangeOnMasterPc"/>.</summary>
    public static readonly ResourceKey ChangeOnMasterPc = ResourceKey.For("signin.change-on-master-pc");

    /// <summary>Shown when a switch is refused while a cart is open.</summary>
    public static readonly ResourceKey SwitchRefusedCartOpen = ResourceKey.For("signin.switch-refused-cart-open");

    /// <summary>Shown when the till is locked by an account.</summary>
    public static readonly ResourceKey LockedBy = ResourceKey.For("signin.locked-by");
}
