using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Licensing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// Licence and Subscriptions: this computer's licence, the account it is issued to and the
/// services on it, with a check against the server where the screen was given one.
/// </summary>
[EditionFeature(Feature.LicenceSettings)]
public sealed class LicenceSettingsViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly Func<IValueFormatter> formatter;
    private readonly Func<LicenceStanding> standing;
    private readonly Func<DateTimeOffset> now;
    private readonly ProductEdition? build;
    private readonly Func<Task<LicenceCheckOutcome>> checkNow;
    private readonly Func<string?>? computerName;

    private LicenceCheckOutcome? answer;

    /// <summary>
    /// <paramref name="checkNow"/> is what the check button runs; <see langword="null"/> where
    /// this screen has no check, and then <see cref="CanCheckNow"/> stays <see langword="false"/>.
    /// <paramref name="computerName"/> is THIS computer's own name, read fresh on every refresh;
    /// <see langword="null"/> — no name given — shows this computer by its number alone.
    /// </summary>
    public LicenceSettingsViewModel(
        ILocaliser localiser,
        Func<IValueFormatter> formatter,
        Func<LicenceStanding> standing,
        Func<DateTimeOffset> now,
        ProductEdition? build,
        Func<Task<LicenceCheckOutcome>> checkNow,
        Func<string?>? computerName = null)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.standing = standing ?? throw new ArgumentNullException(nameof(standing));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        this.build = build;
        this.checkNow = checkNow;
        this.computerName = computerName;

        // Every text property starts empty so none is null before Resolve fills them in; Business,
        // Licence and the rest copy Title while it is still empty.
        Title = ComputerLabel = Computer = string.Empty;
        Answer = CheckNowLabel = AsideNotice = SubscriptionsLabel = string.Empty;
        Business = BusinessLabel = Licence = LicenceLabel = ThisComputer = Title;
        Subscriptions = Array.Empty<string>();

        // Resolve is called here so the screen has its words before the first refresh, and again
        // whenever Refresh runs.
        Resolve();
    }

    /// <summary>Page title.</summary>
    public string Title { get; private set; }

    /// <summary>Which computer this page is about, naming the edition of the build it runs; empty
    /// when the build is not known.</summary>
    public string ThisComputer { get; private set; }

    /// <summary>"Licence.".</summary>
    public string LicenceLabel { get; private set; }

    /// <summary>The computer's licence standing, every word of it localised.</summary>
    public string Licence { get; private set; }

    /// <summary>"Business.".</summary>
    public string BusinessLabel { get; private set; }

    /// <summary>The account the licence is issued to — its name, or empty when the server has not said it.</summary>
    public string Business { get; private set; }

    /// <summary><see langword="true"/> while the account has a name to show.</summary>
    public bool HasBusiness => Business.Length > 0;

    /// <summary>"Computer.".</summary>
    public string ComputerLabel { get; private set; }

    /// <summary>Which computer is being named here — its own name AND its computer number,
    /// the number alone when no name was given, the name alone when the server gave no number.
    /// Empty only when there is nothing to show, and then this row is not shown.</summary>
    public string Computer { get; private set; }

    /// <summary><see langword="true"/> while there is a computer to show.</summary>
    public bool HasComputer => Computer.Length > 0;

    /// <summary>"Subscriptions.".</summary>
    public string SubscriptionsLabel { get; private set; }

    /// <summary>The services on the licence, or that there are none.</summary>
    public IReadOnlyList<string> Subscriptions { get; private set; }

    /// <summary>
    /// Names the edition set aside on the licence when it differs from the one being run.
    /// Empty when there is nothing to say.
    /// </summary>
    public string AsideNotice { get; private set; }

    /// <summary><see langword="true"/> when there is anything to say alongside the licence.</summary>
    public bool HasAsideNotice => AsideNotice.Length > 0;

    /// <summary>"Check now." — what the button on it says.</summary>
    public string CheckNowLabel { get; private set; }

    /// <summary><see langword="true"/> when this screen has somewhere to send the check to and
    /// no check is out.</summary>
    public bool CanCheckNow => checkNow is not null && !IsChecking;

    /// <summary><see langword="true"/> while the answer is still being asked for.</summary>
    public bool IsChecking { get; private set; }

    /// <summary>What the check just answered, in words — empty before any has been asked.</summary>
    public string Answer { get; private set; }

    /// <summary><see langword="true"/> once an answer is there to read.</summary>
    public bool HasAnswer => Answer.Length > 0;

    /// <summary>
    /// Asks for the licence now. A second ask while one is out does nothing.
    /// </summary>
    public async Task CheckNowAsync()
    {
        // No checkNow means this screen has no check; a call while IsChecking is true returns at
        // once, so only one check is ever out.
        if (checkNow is null || IsChecking)
        {
            return;
        }

        IsChecking = true;
        // The previous answer is dropped first, so a failing check never leaves the last outcome
        // on show.
        answer = null;

        // Refreshing before the await shows the "checking" words and turns CanCheckNow off while
        // the server is asked.
        Refresh();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the properties below are
            // set back on the UI thread.
            LicenceCheckOutcome outcome = await checkNow().ConfigureAwait(true);
            answer = outcome;
        }
        finally
        {
            // The finally block runs even when checkNow throws: IsChecking is cleared and the
            // screen refreshed, and the exception still reaches the caller with answer left null.
            IsChecking = false;
            Refresh();
        }
    }

    protected override void Resolve()
    {
        // The standing, formatter and clock are read once per resolve, so every line below
        // describes the same moment.
        LicenceStanding current = standing();
        IValueFormatter format = formatter();
        DateTimeOffset moment = now();

        Title = localiser.Text(LicenceStringKeys.PageTitle);
        ThisComputer = build is { } running
            ? localiser.Text(LicenceStringKeys.ThisComputer, Values("edition", EditionText.Name(localiser, running)))
            : string.Empty;
        LicenceLabel = localiser.Text(LicenceStringKeys.LabelLicence);
        BusinessLabel = localiser.Text(LicenceStringKeys.LabelBusiness);
        SubscriptionsLabel = localiser.Text(LicenceStringKeys.LabelSubscriptions);
        CheckNowLabel = localiser.Text(LicenceStringKeys.CheckNow);

        Licence = LicenceLine(current, format);
        Business = current.BusinessName ?? string.Empty;
        ComputerLabel = localiser.Text(LicenceStringKeys.LabelComputer);

        // The computer's name is read on every resolve rather than once, so a rename shows up at
        // the next refresh.
        string? answering = computerName?.Invoke();

        // Name and number give "name + number", a number alone gives the number wording, a name
        // alone is shown as it stands, and neither leaves the row empty and hidden; an empty name
        // counts as no name.
        Computer = current.ComputerNumber is int number
            ? (answering is { Length: > 0 } named
                ? localiser.Text(
                    LicenceStringKeys.ComputerNamed,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["name"] = named,
                        ["number"] = format.Count(number),
                    })
                : localiser.Text(LicenceStringKeys.ComputerNumber, Values("number", format.Count(number))))
            : answering is { Length: > 0 } nameOnly
                ? nameOnly
                : string.Empty;

        // The set-aside edition is mentioned only when it differs from the build; when the build
        // is not known, any set-aside edition is named.
        AsideNotice = current.AsideEdition is { } aside && aside != build
            ? localiser.Text(LicenceStringKeys.AsideReady, Values("edition", EditionText.Name(localiser, aside)))
            : string.Empty;

        // A null list is treated as empty, so the page then shows the single "none" line instead
        // of nothing.
        IReadOnlyList<SubscriptionClaim> owed = current.Subscriptions ?? Array.Empty<SubscriptionClaim>();

        Subscriptions = owed.Count == 0
            ? new[] { localiser.Text(LicenceStringKeys.SubscriptionsNone) }
            : owed.Select(subscription => SubscriptionLine(subscription, format, moment)).ToList();

        // While a check is out this shows the checking words; after it, a null answer or an
        // outcome not listed shows nothing.
        Answer = IsChecking
            ? localiser.Text(AccessStringKeys.ActivateChecking)
            : answer switch
            {
                LicenceCheckOutcome.Activated => localiser.Text(AccessStringKeys.ActivateActivated),
                LicenceCheckOutcome.NotYet => localiser.Text(AccessStringKeys.ActivateNotYet),
                LicenceCheckOutcome.Unreachable => localiser.Text(AccessStringKeys.ActivateUnreachable),
                LicenceCheckOutcome.ServerError => localiser.Text(AccessStringKeys.ActivateServerError),
                _ => string.Empty,
            };
    }

    /// <summary>
    /// The licence line for the state of this computer's licence; a standing that lacks the
    /// date or edition its wording needs reads as inactive.
    /// </summary>
    private string LicenceLine(LicenceStanding current, IValueFormatter format)
    {
        // Cases are tried from the top. A TrialEnded standing with both dates takes the locks-on
        // wording before the one-date case; a standing whose guard fails falls through to the
        // inactive line.
        switch (current.Kind)
        {
            case LicenceStandingKind.NotManaged:
                return localiser.Text(LicenceStringKeys.StateNone);

            case LicenceStandingKind.TrialRunning when current.TrialEnds is { } ends:
                return localiser.Text(LicenceStringKeys.StateTrial, Values("date", format.DateOf(ends)));

            case LicenceStandingKind.TrialEnded when current.TrialEnds is { } grace && current.LocksOutFrom is { } locks:
                return localiser.Text(
                    LicenceLockoutStringKeys.StateEndedLocksOn,
                    Values("ended", format.DateOf(grace), "locked", format.DateOf(locks)));

            case LicenceStandingKind.TrialEnded when current.TrialEnds is { } endedLate:
                return localiser.Text(LicenceStringKeys.StateTrialEnded, Values("date", format.DateOf(endedLate)));

            case LicenceStandingKind.TrialLockedOut when current.TrialEnds is { } lockedEnded:
                return localiser.Text(LicenceLockoutStringKeys.StateLockedOut, Values("ended", format.DateOf(lockedEnded)));

            // TrialLockedOut without a trial end date still gets its own wording instead of the
            // inactive line.
            case LicenceStandingKind.TrialLockedOut:
                return localiser.Text(LicenceLockoutStringKeys.StateLockedOutNoDate);

            case LicenceStandingKind.Active when current.LicensedEdition is { } paid:
                return localiser.Text(LicenceStringKeys.StatePaid, Values("edition", EditionText.Name(localiser, paid)));

            // A paid licence that names no edition is shown as the edition this build runs.
            case LicenceStandingKind.Active when build is { } running:
                // An Active standing with no edition and no known build reads as inactive.
                return localiser.Text(LicenceStringKeys.StatePaid, Values("edition", EditionText.Name(localiser, running)));

            case LicenceStandingKind.WrongEdition when current.LicensedEdition is { } wrong:
                return localiser.Text(LicenceStringKeys.StateWrongEdition, Values("edition", EditionText.Name(localiser, wrong)));

            case LicenceStandingKind.UpdateRequired:
                return localiser.Text(LicenceStringKeys.StateUpdateRequired);

            case LicenceStandingKind.ConfirmComputer when current.ConfirmBy is { } confirm:
                return localiser.Text(LicenceStringKeys.StateConfirm, Values("date", format.DateOf(confirm)));

            case LicenceStandingKind.ConfirmComputerLapsed:
                return localiser.Text(LicenceStringKeys.StateConfirmLapsed);

            default:
                return localiser.Text(LicenceStringKeys.StateInactive);
        }
    }

    /// <summary>One service's row: its name and where its paid-for time stands against
    /// <paramref name="at"/> — paid, in grace, or ended.</summary>
    private string SubscriptionLine(SubscriptionClaim subscription, IValueFormatter format, DateTimeOffset at)
    {
        string service = EditionText.Service(localiser, subscription);

        // The grace period counts from PaidUntil: paid until 10 March with 7 grace days ends on 17
        // March.
        DateTimeOffset ends = subscription.PaidUntil.AddDays(subscription.GraceDays);

        (ResourceKey key, DateTimeOffset date) shown = at < subscription.PaidUntil
            ? (LicenceStringKeys.SubscriptionPaid, subscription.PaidUntil)
            : at < ends
                ? (LicenceStringKeys.SubscriptionGrace, ends)
                : (LicenceStringKeys.SubscriptionEnded, ends);

        // Each bound is exclusive: at exactly PaidUntil the row already reads as grace, and at
        // exactly PaidUntil plus the grace days it reads as ended.
        return localiser.Text(
            shown.key,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["service"] = service,
                ["date"] = format.DateOf(shown.date),
            });
    }

    /// <summary>
    /// Placeholder names are matched ordinally, so "date" and "Date" are different keys.
    /// </summary>
    private static Dictionary<string, string> Values(string name, string value) =>
        new(StringComparer.Ordinal) { [name] = value };

    private static Dictionary<string, string> Values(
        string first,
        string firstValue,
        string second,
        string secondValue)
        => new(StringComparer.Ordinal)
        {
            [first] = firstValue,
            [second] = secondValue,
        };
}
