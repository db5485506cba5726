using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// Asks the computer to reconfirm itself against the licence the server holds
/// (spec 21.6 §6).
/// <para>
/// This is the whole screen - a title, one sentence, and one button. There is
/// no list of machines to read, no menu of them, no wrong button to press: the
/// server already knows the answer, and the person only has to say yes or no.
/// </para>
/// <para>
/// Countdown, not clock. "You have 6 days for your records to match again" is
/// something a shopkeeper can act on; "22.03.2026 4:41:05 PM" is not, and
/// PRD §5 forbids a badge designed to frighten.
/// </para>
/// </summary>
[EditionFeature(Feature.LicenceEnforcement)]
public sealed class ConfirmComputerViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly LicenceStanding standing;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<GoogleSignInBrowserPage, CancellationToken, Task<ComputerConfirmationResult>>? confirm;

    // The in-flight sign-in, kept so Cancel can stop it. Null between signings
    // and after one finishes, so IsWorking is a test of this field.
    private CancellationTokenSource? working;
    private ComputerConfirmationResult? answer;

    /// <summary>
    /// Creates the view model.
    /// </summary>
    /// <param name="confirm">
    /// The confirmation, or <see langword="null"/> before there is an account to
    /// confirm with. The screen then says that in place of a button rather than
    /// offering one that could only fail - a logged-out device is told to sign
    /// in, which it does on the first screen (spec 21.6 §5a).
    /// </param>
    /// <param name="now">For the countdown, and nothing else.</param>
    /// <exception cref="ArgumentNullException">When a parameter is null.</exception>
    public ConfirmComputerViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        LicenceStanding standing,
        Func<DateTimeOffset> now,
        Func<GoogleSignInBrowserPage, CancellationToken, Task<ComputerConfirmationResult>>? confirm)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.standing = standing ?? throw new ArgumentNullException(nameof(standing));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        // Null is allowed here and is the state the whole screen branches on: no Google button,
        // CanSignIn false, and the unavailable line in Answer.
        this.confirm = confirm;

        // Every string property starts empty so nothing reads null before Resolve fills them in
        // the next line.
        Title = Body = Countdown = GoogleName = Answer = CloseLabel = string.Empty;
        // Resolve is called here rather than left to the base class, so the screen has its words
        // from construction onward.
        Resolve();
    }

    /// <summary>
    /// Raised when the screen should close: once the computer is confirmed, or
    /// when the shopkeeper backs out with no sign-in running.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Raised for the one announcement that is plainly good news. Bad news is
    /// not announced: "ActionRequired" in a live region while the shopkeeper
    /// re-reads, retries and rings the right number reads as an alarm bell for
    /// news they already knew. It stays on the screen, and it sets no colour,
    /// because the lock is the product working (spec 21.6 §2e).
    /// </summary>
    public event EventHandler<string>? Announced;

    /// <summary>Gets the heading.</summary>
    public string Title { get; private set; }

    /// <summary>Gets the request.</summary>
    public string Body { get; private set; }

    /// <summary>Gets the countdown, or the line that replaces it once the deadline has gone.</summary>
    public string Countdown { get; private set; }

    /// <summary>Gets whether the deadline has passed.</summary>
    public bool IsLapsed
    {
        get
        {
            var deadline = this.standing.ConfirmBy;
            // A missing deadline counts as lapsed, the same rule CountdownLine uses, so IsLapsed
            // and the lapsed line always agree. The clock is read afresh on each get, so the value
            // can change without any field changing.
            return deadline is not DateTimeOffset d || this.now() >= d;
        }
    }

    /// <summary>Gets the words on the Google button - the same label the first screen gives the same button.</summary>
    public string GoogleName { get; private set; }

    /// <summary>
    /// Gets whether a Google button is shown at all. Off when there is no one to
    /// confirm with - a logged-out device signs in on the first screen (spec
    /// 21.6 §5a) - and the words then say so, rather than the screen offering a
    /// door that could open once and stop opening again.
    /// </summary>
    public bool ShowsGoogleButton => this.confirm != null;

    /// <summary>
    /// Gets whether there is anything to click, which is only the two conditions
    /// the keyboard handler checks: somebody to sign in as, and nobody already
    /// signing in. A disabled trigger also refuses the key, but without declaring
    /// conditions here that is silence rather than refusal - and a key that
    /// answers "yes, pair this computer" has to refuse politely, because a pairing
    /// is not undone by backing out of its window.
    /// </summary>
    public bool CanSignIn => this.confirm != null && this.working == null;

    /// <summary>Gets whether a sign-in is underway.</summary>
    public bool IsWorking => this.working != null;

    /// <summary>
    /// Gets what the answer was, where that is worth saying - blank while nothing
    /// has been chosen, which is why it is one property rather than three.
    /// </summary>
    public string Answer { get; private set; }

    /// <summary>Gets whether there is an answer to show.</summary>
    public bool HasAnswer => this.Answer.Length > 0;

    /// <summary>
    /// Gets whether <see cref="Answer"/> is a failure, so the view can show it the
    /// way it shows the column's error banner rather than as a word of its own
    /// (spec 21.5 §4b). The working line is not one.
    /// </summary>
    public bool AnswerIsError
    {
        get
        {
            // While a sign-in runs, Answer holds the waiting line, which is never shown as an
            // error even if an earlier failed result is still remembered.
            if (this.working != null)
                return false;

            switch (this.answer?.Outcome)
            {
                case ComputerConfirmationOutcome.DifferentAccount:
                case ComputerConfirmationOutcome.NoLinkStored:
                case ComputerConfirmationOutcome.SignInFailed:
                case ComputerConfirmationOutcome.NoReply:
                case ComputerConfirmationOutcome.NotConfirmed:
                    return true;

                // Confirmed, Cancelled and no answer at all are not errors; Cancelled is the
                // shopkeeper's own choice.
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Gets the Escape label - the one wording the whole column uses, so this screen
    /// says what every other screen says rather than inventing a shorter form.
    /// </summary>
    public string EscapeKey => this.localiser.Text(StringKeys.SalesKeyEscape);

    /// <summary>Gets the label of the only way out this screen always offers.</summary>
    public string CloseLabel { get; private set; }

    /// <summary>
    /// Asks Google to say who this is, and relays the answer.
    /// </summary>
    /// <remarks>
    /// The disable around the whole exchange is what makes a second click safe:
    /// the command refuses to start while the browser is already open (spec 21.6
    /// §6 step 3b), and the wait can be a minute or more - without this a nervous
    /// double-click opens two browsers.
    /// </remarks>
    public async Task ConfirmAsync()
    {
        // Refuses both a screen with nobody to sign in as and a second start while the browser is
        // open, so a double-click never opens two sign-ins.
        if (this.confirm == null || this.working != null)
            return;

        var cancellation = new CancellationTokenSource();
        try
        {
            // Set before Refresh so the first redraw already shows the waiting line and a disabled
            // button.
            this.working = cancellation;
            // Clearing the old result keeps a stale failure from surviving into this attempt.
            this.answer = null;
            Refresh();

            ComputerConfirmationResult result;
            try
            {
                result = await this.confirm(
                    new GoogleSignInBrowserPage(
                        this.localiser.Text(SignUpStringKeys.BrowserTitle),
                        this.localiser.Text(SignUpStringKeys.BrowserMessage)),
                    cancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Close cancels the token, so backing out of the browser lands here as an ordinary
                // Cancelled result instead of an exception.
                result = new ComputerConfirmationResult(ComputerConfirmationOutcome.Cancelled);
            }
            finally
            {
                // Cleared in finally so a failing confirm never leaves the screen stuck in the
                // working state; any other exception still propagates after this.
                this.working = null;
            }

            // The result is stored only after working is null, so Resolve picks the outcome text
            // rather than the waiting line.
            this.answer = result;
            Refresh();

            if (result.Outcome == ComputerConfirmationOutcome.Confirmed)
            {
                // The announcement comes before the close so it is raised while the screen still
                // exists to speak it.
                this.Announced?.Invoke(this, this.localiser.Text(LicenceStringKeys.ConfirmConfirmed));
                this.CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            // Disposed only after working has been cleared, so Close can never cancel a disposed
            // source.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Backs out of the sign-in, or - with none running - of the screen.
    /// </summary>
    /// <remarks>
    /// The two are one Escape press because what the shopkeeper means by
    /// "get me out of this" is the window they are looking at, and that is the sign-in
    /// when one is open and this screen when it is not. Making them two presses
    /// would mean a first Escape that does nothing, which reads as a frozen window.
    /// </remarks>
    public void Close()
    {
        // Read into a local once so the null test and the Cancel act on the same source.
        var working = this.working;
        if (working != null)
        {
            working.Cancel();
            // Returning here means one Escape stops the sign-in but leaves the screen open; a
            // second press closes it.
            return;
        }

        this.CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = this.localiser.Text(LicenceStringKeys.ConfirmTitle);
        Body = this.localiser.Text(LicenceStringKeys.ConfirmBody);
        Countdown = CountdownLine();
        GoogleName = this.localiser.Text(AccessStringKeys.SignInWithGoogle);
        CloseLabel = this.localiser.Text(LicenceStringKeys.ConfirmClose);

        Answer = this.working != null
            ? this.localiser.Text(LicenceStringKeys.ConfirmWaiting)
            : this.answer?.Outcome switch
            {
                ComputerConfirmationOutcome.Confirmed => this.localiser.Text(LicenceStringKeys.ConfirmConfirmed),
                ComputerConfirmationOutcome.DifferentAccount => this.localiser.Text(LicenceStringKeys.ConfirmDifferentAccount),
                ComputerConfirmationOutcome.NoLinkStored => this.localiser.Text(LicenceStringKeys.ConfirmNoLink),
                ComputerConfirmationOutcome.SignInFailed => this.answer.SignInFailure == SignInVerdict.NotConfigured
                    ? this.localiser.Text(LicenceStringKeys.ConfirmUnavailable)
                    : this.localiser.Text(LicenceStringKeys.ConfirmSignInFailed),
                ComputerConfirmationOutcome.NoReply => this.localiser.Text(LicenceStringKeys.ConfirmUnreachable),
                ComputerConfirmationOutcome.NotConfirmed => this.localiser.Text(LicenceStringKeys.ConfirmRefused),
                _ => this.confirm == null
                    ? this.localiser.Text(LicenceStringKeys.ConfirmUnavailable)
                    : string.Empty,
            };
    }

    /// <summary>
    /// Formats the deadline relative to now - "6 din mein" / "today at 5 PM" /
    /// "re-check next launch" once it has gone.
    /// </summary>
    private string CountdownLine()
    {
        var current = this.now();
        if (this.standing.ConfirmBy is not DateTimeOffset deadline || current >= deadline)
            return this.localiser.Text(LicenceStringKeys.ConfirmLapsed);

        var left = deadline - current;
        // A day or more left uses the relative form; anything under a day names the time of day
        // instead.
        if (left >= TimeSpan.FromDays(1))
        {
            return this.localiser.Text(
                LicenceStringKeys.ConfirmCountdown,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["left"] = AccessFlowText.TimeLeft(this.localiser, this.formatter, current, deadline, true),
                });
        }

        // The dates are compared in the business's time zone, so with 10 hours left at 20:00 the
        // deadline falls at 06:00 the next day and takes the tomorrow wording.
        var onDate = this.formatter.TimeZone.ToBusinessLocal(deadline).Date
            > this.formatter.TimeZone.ToBusinessLocal(current).Date;

        return this.localiser.Text(
            onDate ? LicenceStringKeys.ConfirmCountdownTomorrow : LicenceStringKeys.ConfirmCountdownToday,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["time"] = this.formatter.TimeOf(deadline),
            });
    }
}
