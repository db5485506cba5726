namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Security;

/// <summary>
/// The screen-facing view of the flow: what to show now, what an event changes,
/// and saving each accepted move.
/// </summary>
public sealed class AccessSetupFlow : IAccessFlowDriver, IAccessSetupFlow
{
    private readonly AccessFlowNavigator navigator;
    private readonly IAccessSetupStore store;
    private readonly AccessCredentials credentials;
    private readonly IIdGenerator ids;
    private readonly IClock clock;

    public AccessSetupFlow(
        AccessFlowNavigator navigator,
        IAccessSetupStore store,
        AccessCredentials credentials,
        IIdGenerator ids,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        this.navigator = navigator;
        this.store = store;
        this.credentials = credentials;
        this.ids = ids;
        this.clock = clock;
    }

    /// <summary>
    /// The shared rule's length, so the page that asks can show the same
    /// number the credentials check holds.
    /// </summary>
    public int PasswordMinimumLength => credentials.PasswordMinimumLength;

    /// <summary>Where it is now: the saved row's value, or <see cref="AccessSetupState.Start" />.</summary>
    public AccessSetupState Current => store.Read()?.State ?? AccessSetupState.Start;

    /// <summary>
    /// Reopening the wizard: where the saved row says we left, settled by the
    /// navigator and saved again.
    /// </summary>
    public AccessResume Resume()
    {
        // Current falls back to Start when nothing is saved, so a first reopen still yields a
        // state to save.
        AccessResume result = navigator.Resume(this.Current);
        // Saved even when unchanged, so whatever the navigator settled on is what the next read
        // returns.
        store.Save(result.State, clock.Effective);
        return result;
    }

    /// <summary>One event, carried through the shared rule.</summary>
    public AccessStep Apply(AccessFlowEvent accessEvent)
    {
        ArgumentNullException.ThrowIfNull(accessEvent);
        // The navigator decides; only an accepted step is written, so a refusal leaves the saved
        // row as it was and the call can be repeated.
        AccessStep step = navigator.Advance(this.Current, accessEvent);
        if (step.Accepted)
        {
            store.Save(step.State, clock.Effective);
        }

        return step;
    }

    /// <summary>
    /// The driver interface reaches the same path as Resume, saving included.
    /// </summary>
    AccessResume IAccessFlowDriver.Reopen() => this.Resume();

    /// <summary>Choosing to set up this computer — the single control on the first page.</summary>
    public AccessStep ChooseSetUpThisComputer() =>
        this.Apply(new AccessFlowEvent.SetUpThisComputerChosen(ids.NewId()));

    /// <summary>
    /// The administrator page's one submit. Outside the administrator pages the
    /// password and PIN are cleared and the transition is refused. Otherwise the
    /// credentials are checked first; the outcome carries the step only when
    /// both hashes could be made, and until then
    /// <see cref="AccessAdministratorOutcome.CredentialVerdict" /> names the warning.
    /// </summary>
    public AccessAdministratorOutcome FinishAdministrator(string username, Memory<char> password, Memory<char> pin, bool pinAsDefault, string? computerName = null)
    {
        ArgumentNullException.ThrowIfNull(username);
        // Checked against the saved page before any hashing, so a submit from another page costs
        // nothing and changes nothing.
        if (this.Current.Page is not (AccessPage.Administrator or AccessPage.AdministratorReturning))
        {
            // The caller's buffers are cleared on this refusal too, so the plain text is never
            // left behind by any return.
            AccessCredentials.Zero(password);
            AccessCredentials.Zero(pin);
            return new AccessAdministratorOutcome(UserAdministrationVerdict.TransitionNotAvailable, null, null);
        }

        AccessCredentialOutcome credential = credentials.Prepare(password, pin);
        // Both hashes are needed; with either missing no event is built and the saved state stays
        // unchanged.
        if (credential.PasswordHash is null || credential.PinHash is null)
        {
            return new AccessAdministratorOutcome(credential.Verdict, credential.CredentialVerdict, null);
        }

        // The verdict returned is Accepted even if the navigator refuses; the step's own Accepted
        // flag says whether the flow moved.
        AccessStep step = this.Apply(new AccessFlowEvent.AdministratorEntered(
            username, credential.PasswordHash, credential.PinHash, pinAsDefault, ids.NewId(), computerName));
        return new AccessAdministratorOutcome(UserAdministrationVerdict.Accepted, null, step);
    }

    /// <summary>Marks the flow as finished, stamped with <see cref="IClock.Effective" />.</summary>
    public void Complete() => store.Complete(clock.Effective);
}
