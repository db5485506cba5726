/*
 * Drives the new-password step of administrator recovery: two text boxes feed CanSave, SaveAsync
 * sends the password with the authorisation to the recovery, and the verdict picks one of four
 * outcomes. Accepted, NotAuthorised and TargetNotAnActiveAdministrator each empty the boxes, latch
 * the model as left and call their own callback, while any other verdict keeps the boxes and shows
 * a refusal. Cancel discards the authorisation and calls the cancelled callback. The saving and
 * left flags are shared by CanSave, SaveAsync and Cancel, so nothing more runs once the screen has
 * been left, and Cancel does nothing while a save is in flight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access.Recovery;

/// <summary>
/// The second step of administrator password recovery: with the Google account proven, the owner types the new
/// password twice and the recovery stores it.
///
/// A stored password hands the username on, a lapsed authorisation reopens recovery, an administrator deactivated
/// meanwhile leaves for sign-in, and a rejected password stays on screen with its refusal.
/// </summary>
public sealed class NewAdministratorPasswordViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IGoogleAdministratorRecovery recovery;
    private readonly GoogleRecoveryTarget target;
    private readonly GoogleRecoveryAuthorisation authorisation;
    /// <summary>
    /// The four callbacks are the ways off this screen, one per outcome; the constructor refuses
    /// null for each, so they are called without checks.
    /// </summary>
    private readonly Action cancelled;
    private readonly Action expired;
    private readonly Action<string> reset;
    private readonly Action gone;
    private string password = string.Empty;
    private string confirm = string.Empty;
    /// <summary>
    /// True only while ResetPasswordAsync is awaited; it makes CanSave false and turns Cancel into
    /// a no-op.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Set by Leave and never cleared, so after any exit both SaveAsync and Cancel return at once.
    /// </summary>
    private bool left;

    public NewAdministratorPasswordViewModel(
        ILocaliser localiser,
        IGoogleAdministratorRecovery recovery,
        GoogleRecoveryTarget target,
        GoogleRecoveryAuthorisation authorisation,
        Action cancelled,
        Action expired,
        Action<string> reset,
        Action gone)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(authorisation);
        ArgumentNullException.ThrowIfNull(cancelled);
        ArgumentNullException.ThrowIfNull(expired);
        ArgumentNullException.ThrowIfNull(reset);
        ArgumentNullException.ThrowIfNull(gone);

        this.localiser = localiser;
        this.recovery = recovery;
        this.target = target;
        this.authorisation = authorisation;
        this.cancelled = cancelled;
        this.expired = expired;
        this.reset = reset;
        this.gone = gone;

        // The text properties start empty so they are never null, then Resolve fills them from the
        // localiser.
        this.Heading = this.PasswordLabel = this.ConfirmLabel = this.PasswordHint = this.ConfirmHint = string.Empty;
        this.SignsInAfter = this.SaveLabel = this.CancelLabel = string.Empty;
        Resolve();
    }

    public string Heading { get; private set; }

    public string Username => this.target.Username;

    public string PasswordLabel { get; private set; }

    public string ConfirmLabel { get; private set; }

    public string PasswordHint { get; private set; }

    public string ConfirmHint { get; private set; }

    public string SignsInAfter { get; private set; }

    public string SaveLabel { get; private set; }

    public string CancelLabel { get; private set; }

    /// <summary>The refusal of the last save, or null when there is none.</summary>
    public string? Refusal { get; private set; }

    public bool HasRefusal => this.Refusal is not null;

    public bool IsSaving => this.saving;

    public string Password
    {
        get => this.password;
        set
        {
            // A null from the binding becomes empty, so the Length and ordinal comparison in
            // CanSave never meet null.
            this.password = value ?? string.Empty;
            this.Notify();
            // CanSave reads both boxes, so each setter raises it as well as its own property.
            this.Notify(nameof(CanSave));
        }
    }

    public string Confirm
    {
        get => this.confirm;
        set
        {
            this.confirm = value ?? string.Empty;
            this.Notify();
            this.Notify(nameof(CanSave));
        }
    }

    /// <summary>Both boxes hold the same password of at least the recovery's shortest length, and no save is running.</summary>
    public bool CanSave => !this.saving && !this.left
        && this.password.Length >= this.recovery.PasswordMinimumLength
        && string.Equals(this.password, this.confirm, StringComparison.Ordinal);

    /// <summary>Stores the new password through the recovery's authorisation.</summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The Enter key and the button both call in directly, so the gate is checked again here;
        // for example, with a minimum length of 8, "abc12" typed twice returns without calling the
        // recovery.
        if (!CanSave)
        {
            return;
        }

        // Raised before the await, so a second Enter during the reset fails the CanSave guard and
        // Cancel returns early.
        SetSaving(true);
        GoogleRecoveryResetOutcome outcome;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the callbacks and
            // notifications below run on the thread that started the save.
            outcome = await this.recovery.ResetPasswordAsync(this.authorisation, this.password.AsMemory(), cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            // The finally clears saving even when the reset throws; the exception still reaches
            // the caller, and no verdict branch runs.
            SetSaving(false);
        }

        switch (outcome.Verdict)
        {
            case GoogleRecoveryResetVerdict.Accepted:
                // Leave runs before the callback, so the model is already latched with empty boxes
                // by the time the next screen takes over.
                Leave();
                this.reset(this.target.Username);
                return;
            case GoogleRecoveryResetVerdict.NotAuthorised:
                // The authorisation no longer allows the reset (it lapsed): recovery starts again.
                Leave();
                this.expired();
                return;
            case GoogleRecoveryResetVerdict.TargetNotAnActiveAdministrator:
                Leave();
                this.gone();
                return;
            default:
                // Any other verdict keeps both boxes and leaves the model open, so the owner can
                // edit and save again; Refusal is only ever set here.
                this.Refusal = this.localiser.Text(PasswordRecoveryStringKeys.P12bRefused);
                this.Notify(nameof(Refusal));
                this.Notify(nameof(HasRefusal));
                return;
        }
    }

    /// <summary>Abandons the reset: the unused authorisation is dropped and the screen closes.</summary>
    public void Cancel()
    {
        // Ignored mid-save so the authorisation is not discarded while ResetPasswordAsync is using
        // it, and ignored after leaving so it is discarded only once.
        if (this.left || this.saving)
        {
            return;
        }

        Leave();
        // Only this path discards the authorisation; the save outcomes hand control on without
        // calling Discard.
        this.recovery.Discard(this.authorisation);
        this.cancelled();
    }

    protected override void Resolve()
    {
        this.Heading = this.localiser.Text(PasswordRecoveryStringKeys.P12bHeading);
        this.PasswordLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12bPassword);
        this.ConfirmLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12bConfirm);
        this.PasswordHint = this.localiser.Text(PasswordRecoveryStringKeys.P12bPasswordHint);
        this.ConfirmHint = this.localiser.Text(PasswordRecoveryStringKeys.P12bConfirmHint);
        // The target's username fills the "username" placeholder of the sign-in line.
        this.SignsInAfter = this.localiser.Text(PasswordRecoveryStringKeys.P12bSignsInAfter,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["username"] = this.target.Username });
        this.SaveLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12bSave);
        this.CancelLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12bCancel);
    }

    private void SetSaving(bool value)
    {
        this.saving = value;
        this.Notify(nameof(IsSaving));
        this.Notify(nameof(CanSave));
    }

    private void Leave()
    {
        this.left = true;
        // The typed text is dropped, and only CanSave is raised; it reads false from here on
        // because left is set.
        this.password = this.confirm = string.Empty;
        this.Notify(nameof(CanSave));
    }
}
