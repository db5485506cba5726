/*
 * Drives the screen that proves the owner's Google account in the browser before an administrator
 * password reset. Sign-in can start only when recovery is available, an account is on record, the
 * connection is online and no attempt is waiting. RunAsync then asks the recovery service for a
 * proof under a token source kept in running. A proven result hands its authorisation to the
 * proven callback, and a cancelled sign-in calls the cancelled callback. Any other result is kept
 * as the refusal that Resolve turns into text beside the support offer. Leave is reached from
 * Cancel, Dispose and both callbacks; it marks the screen as left and cancels the pending sign-in,
 * so a late proof is discarded rather than handed on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Core.Support;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Recovery
{
    /// <summary>
    /// Proves the owner's Google account in the browser so the administrator password
    /// can be reset.
    ///
    /// A proof hands its authorisation on, a cancelled sign-in closes the screen, and
    /// any other answer stays on screen with a way to reach support.
    /// </summary>
    public sealed partial class ResetAdministratorPasswordViewModel : LocalisedViewModel, IDisposable
    {
        private readonly ILocaliser localiser;
        private readonly IGoogleAdministratorRecovery recovery;
        private readonly GoogleRecoveryTarget target;
        private readonly IConnectivityMonitor connectivity;
        private readonly IExternalLauncher launcher;
        private readonly Action cancelled;
        private readonly Action<GoogleRecoveryAuthorisation> proven;
        /// <summary>
        /// The token source of the sign-in in flight, taken out only under gate, so each source is
        /// disposed once, by whichever of RunAsync or Leave removes it.
        /// </summary>
        private CancellationTokenSource? running;
        /// <summary>
        /// Only OfferExpired produces notice text, and the notice is dropped as soon as a new
        /// sign-in starts.
        /// </summary>
        private PasswordRecoveryNotice startNotice;
        /// <summary>
        /// The last proof that did not succeed; while set, it turns Tone to danger, shows support,
        /// and supplies the refusal line and the details code.
        /// </summary>
        private GoogleRecoveryProof? refusal;
        private bool waiting;
        private bool detailsOpen;
        /// <summary>
        /// Set by Leave and never cleared, so any proof arriving afterwards is discarded instead of
        /// being shown or handed on.
        /// </summary>
        private bool left;
        private readonly UiPost post = new UiPost();
        private readonly Lock gate = new Lock();

        public ResetAdministratorPasswordViewModel(
            ILocaliser localiser,
            IGoogleAdministratorRecovery recovery,
            GoogleRecoveryTarget target,
            IConnectivityMonitor connectivity,
            IExternalLauncher launcher,
            Action cancelled,
            Action<GoogleRecoveryAuthorisation> proven,
            PasswordRecoveryNotice startNotice = PasswordRecoveryNotice.None)
        {
            ArgumentNullException.ThrowIfNull(localiser);
            ArgumentNullException.ThrowIfNull(recovery);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(connectivity);
            ArgumentNullException.ThrowIfNull(launcher);
            ArgumentNullException.ThrowIfNull(cancelled);
            ArgumentNullException.ThrowIfNull(proven);

            this.localiser = localiser;
            this.recovery = recovery;
            this.target = target;
            this.connectivity = connectivity;
            this.launcher = launcher;
            this.cancelled = cancelled;
            this.proven = proven;
            this.startNotice = startNotice;

            this.Heading = this.Body = this.Note = this.GoogleName = this.CancelLabel = this.CancelKey = this.BrowserNote = string.Empty;
            this.OfflineLine = this.UnavailableLine = this.OwnerLostQuestion = this.WhatsAppLabel = this.DetailsLabel = this.DetailsText = string.Empty;

            // Stays attached until Dispose removes it.
            connectivity.Changed += this.OnConnectivityChanged;
            Resolve();
        }

        /// <summary>
        /// The number is formatted here for display, while OpenWhatsAppAsync passes it to the chat
        /// link unformatted.
        /// </summary>
        public string Number { get; } = TelmeZoSupport.Grouped("+15550100123");

        /// <summary>
        /// Completed until the first sign-in starts; after that it is the task of the latest
        /// attempt, which callers can await.
        /// </summary>
        public Task Running { get; private set; } = Task.CompletedTask;

        public string Heading { get; private set; }

        public string Body { get; private set; }

        public string? Refusal { get; private set; }

        public bool HasRefusal => this.Refusal is not null;

        public bool ShowsBrowserNote => !this.ShowsSupport;

        public string Note { get; private set; }

        public string GoogleName { get; private set; }

        public string CancelLabel { get; private set; }

        public string CancelKey { get; private set; }

        public string BrowserNote { get; private set; }

        public string OfflineLine { get; private set; }

        public string UnavailableLine { get; private set; }

        public string OwnerLostQuestion { get; private set; }

        public string WhatsAppLabel { get; private set; }

        public string DetailsLabel { get; private set; }

        public string DetailsText { get; private set; }

        public bool IsWaiting => this.waiting;

        public bool HasAccount => this.target.MaskedGoogleEmail is not null;

        public bool CanSignIn => this.recovery.IsAvailable && this.HasAccount && this.connectivity.IsOnline && !this.waiting;

        public bool ShowsOfflineLine => this.recovery.IsAvailable && this.HasAccount && !this.connectivity.IsOnline;

        public bool ShowsUnavailableLine => !this.recovery.IsAvailable;

        public bool HasNotice => this.NoticeText is not null;

        public string? NoticeText { get; private set; }

        public string? NoticeAction { get; private set; }

        /// <summary>
        /// Offered only for a Failed proof with a non-empty code, such as the exception type name
        /// that RunAsync records.
        /// </summary>
        public bool HasDetails => this.refusal is { Verdict: GoogleRecoveryProofVerdict.Failed, Code.Length: > 0 };

        public bool DetailsOpen => this.detailsOpen;

        /// <summary>
        /// The page's tone: danger once a proof was refused, caution while recovery cannot start
        /// (offline, unavailable or no account on record), otherwise the brand's.
        /// </summary>
        public NoticeTone Tone => this.refusal is not null
            ? NoticeTone.Danger
            : this.ShowsOfflineLine || this.ShowsUnavailableLine || !this.HasAccount ? NoticeTone.Caution : NoticeTone.Brand;

        /// <summary>
        /// The browser note shows exactly when this is false, so one of the two is always on
        /// screen.
        /// </summary>
        public bool ShowsSupport => this.refusal is not null || this.ShowsOfflineLine || this.ShowsUnavailableLine || !this.HasAccount;

        /// <summary>
        /// Returns at once while CanSignIn is false, which includes an attempt already waiting, so
        /// a second press does not open a second browser sign-in.
        /// </summary>
        public Task SignInAsync()
        {
            if (!this.CanSignIn)
            {
                return Task.CompletedTask;
            }

            this.Running = this.RunAsync();
            return this.Running;
        }

        /// <summary>
        /// Leaves before calling back, so an answer arriving later is discarded.
        /// </summary>
        public void Cancel()
        {
            this.Leave();
            this.cancelled();
        }

        public void ToggleDetails()
        {
            this.detailsOpen = !this.detailsOpen;
            this.Notify(nameof(DetailsOpen));
        }

        public Task<bool> OpenWhatsAppAsync()
        {
            return SignUpSupport.OpenChatAsync(
                this.launcher,
                "+15550100123",
                this.localiser.Text(PasswordRecoveryStringKeys.P12SupportMessage));
        }

        /// <summary>
        /// Unsubscribes first, then cancels any sign-in still in flight.
        /// </summary>
        public void Dispose()
        {
            this.connectivity.Changed -= this.OnConnectivityChanged;
            this.Leave();
        }

        private async Task RunAsync()
        {
            var source = new CancellationTokenSource();
            CancellationTokenSource? previous;
            lock (this.gate)
            {
                previous = this.running;
                this.running = source;
            }

            // The old source is disposed outside the lock; if Leave already took it, previous is
            // null.
            previous?.Dispose();

            // Clears the previous refusal, notice and open details so that a retry starts from a
            // plain waiting state.
            this.waiting = true;
            this.refusal = null;
            this.startNotice = PasswordRecoveryNotice.None;
            this.detailsOpen = false;
            this.Refresh();

            GoogleRecoveryProof proof;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the state changes after
                // the wait happen where the screen's bindings live.
                proof = await this.recovery.ProveAsync(
                    this.target.AdministratorUid,
                    new GoogleSignInBrowserPage(
                        this.localiser.Text(SignUpStringKeys.BrowserTitle),
                        this.localiser.Text(SignUpStringKeys.BrowserMessage)),
                    source.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // This class cancels the token only in Leave, which has already closed the screen,
                // so there is nothing left to show.
                return;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other exception becomes a Failed proof whose code is the exception's type
                // name, so it appears as a refusal with details instead of escaping; out-of-memory
                // still propagates.
                proof = new GoogleRecoveryProof(
                    GoogleRecoveryProofVerdict.Failed,
                    null,
                    this.target.MaskedGoogleEmail,
                    SignInVerdict.TokenFailed,
                    exception.GetType().Name);
            }

            // The screen was left while the browser was open, so any authorisation that arrived
            // anyway is given back to the recovery service to discard.
            if (this.left)
            {
                if (proof.Authorisation is { } authorisation)
                {
                    this.recovery.Discard(authorisation);
                }

                return;
            }

            this.waiting = false;
            switch (proof.Verdict)
            {
                // The screen is left first, so its token source is cancelled and disposed before
                // the caller takes the authorisation onward.
                case GoogleRecoveryProofVerdict.Proven:
                    this.Leave();
                    this.proven(proof.Authorisation!);
                    return;
                case GoogleRecoveryProofVerdict.Cancelled:
                    this.Leave();
                    this.cancelled();
                    return;
                // DifferentAccount, NoLinkStored, Failed and any other verdict stay on screen as
                // the refusal.
                default:
                    this.refusal = proof;
                    break;
            }

            this.Refresh();
        }

        protected override void Resolve()
        {
            this.Heading = this.localiser.Text(PasswordRecoveryStringKeys.P12Heading);
            this.Body = this.localiser.Text(PasswordRecoveryStringKeys.P12Body);
            this.Note = this.localiser.Text(PasswordRecoveryStringKeys.P12Reassurance);
            this.GoogleName = this.target.MaskedGoogleEmail ?? this.localiser.Text(PasswordRecoveryStringKeys.P12NoAccount);
            this.CancelLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12Cancel);
            this.CancelKey = this.localiser.Text(SignInStringKeys.KeyEscape);
            // The waiting flag is read only here, so the browser note switches to its waiting
            // wording only when Resolve runs again.
            this.BrowserNote = this.localiser.Text(this.waiting
                ? PasswordRecoveryStringKeys.P12Waiting
                : PasswordRecoveryStringKeys.P12BrowserNote);
            this.OfflineLine = this.localiser.Text(PasswordRecoveryStringKeys.P12Offline);
            this.UnavailableLine = this.localiser.Text(PasswordRecoveryStringKeys.P12Unavailable);
            this.OwnerLostQuestion = this.localiser.Text(PasswordRecoveryStringKeys.P12OwnerLost);
            this.WhatsAppLabel = this.localiser.Text(PasswordRecoveryStringKeys.P12WhatsApp);
            this.DetailsLabel = this.localiser.Text(SignUpStringKeys.NoticeDetails);
            this.DetailsText = this.refusal?.Code ?? string.Empty;
            // A proof that names a different account or no stored link has its own line; any
            // other refusal shows the plain heading's body again with the support offer.
            this.Refusal = this.refusal?.Verdict switch
            {
                null => null,
                GoogleRecoveryProofVerdict.DifferentAccount => this.localiser.Text(PasswordRecoveryStringKeys.P12Different),
                GoogleRecoveryProofVerdict.NoLinkStored => this.localiser.Text(PasswordRecoveryStringKeys.P12NoAccount),
                _ => this.localiser.Text(PasswordRecoveryStringKeys.P12Unavailable),
            };
            // Only an expired offer gives a notice, and no notice ever carries an action.
            this.NoticeText = this.startNotice == PasswordRecoveryNotice.OfferExpired
                ? this.localiser.Text(PasswordRecoveryStringKeys.P12Expired)
                : null;
            this.NoticeAction = null;
        }

        /// <summary>
        /// Takes running out under gate, then cancels and disposes it outside the lock; with no
        /// sign-in running, only left changes.
        /// </summary>
        private void Leave()
        {
            CancellationTokenSource? source;
            lock (this.gate)
            {
                this.left = true;
                source = this.running;
                this.running = null;
            }

            if (source is not null)
            {
                source.Cancel();
                source.Dispose();
            }
        }

        /// <summary>
        /// Raised through post rather than directly; each of the five properties depends on
        /// IsOnline, either directly or through ShowsOfflineLine or ShowsSupport.
        /// </summary>
        private void OnConnectivityChanged(object? sender, EventArgs e)
        {
            this.post.Run(() =>
            {
                this.Notify(nameof(CanSignIn));
                this.Notify(nameof(ShowsOfflineLine));
                this.Notify(nameof(ShowsSupport));
                this.Notify(nameof(ShowsBrowserNote));
                this.Notify(nameof(Tone));
            });
        }
    }
}
