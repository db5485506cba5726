/*
 * Builds the localised copy for the training settings surface and runs three guarded operations
 * (set mode, resume, clear) for whichever actor the delegate returns at call time. Each
 * operation's outcome becomes Status and StatusDetail text. Announce then re-reads the
 * practice-copy snapshot and raises change notifications. The constructor captures the series
 * count and the first copy snapshot before calling Resolve, and the fixed IsTrainingSession flag
 * chooses the state text, the switch label and the request the switch sends.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Training;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The in-app training switch's own surface, reached through Settings: state and copy
/// age, the two gated transitions and the clear.</summary>
public sealed class TrainingSettingsViewModel : LocalisedViewModel
{
    private readonly SetTrainingModeOperation set;
    private readonly ResumeTrainingOperation resume;
    private readonly ClearTrainingDataOperation clear;
    private readonly Func<UserActor?> actor;
    private readonly Func<(bool Held, DateTimeOffset? Instant)> practiceCopy;
    /// <summary>
    /// Holds the value of the delegate passed to the constructor, which is invoked only there, so
    /// HasSeriesConvergedNote never changes for this instance.
    /// </summary>
    private readonly int seriesConverged;

    /// <summary>
    /// The practice-copy snapshot that IsResumeVisible and CopyAgeText read; Announce replaces it
    /// after each operation.
    /// </summary>
    private (bool Held, DateTimeOffset? Instant) copy;

    public TrainingSettingsViewModel(
        ILocaliser localiser,
        SetTrainingModeOperation set,
        ResumeTrainingOperation resume,
        ClearTrainingDataOperation clear,
        Func<UserActor?> actor,
        Func<(bool Held, DateTimeOffset? Instant)> practiceCopy,
        Func<int> seriesConverged,
        bool isTrainingSession)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(resume);
        ArgumentNullException.ThrowIfNull(clear);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(practiceCopy);
        ArgumentNullException.ThrowIfNull(seriesConverged);
        this.Localiser = localiser;
        this.set = set;
        this.resume = resume;
        this.clear = clear;
        this.actor = actor;
        this.practiceCopy = practiceCopy;
        this.IsTrainingSession = isTrainingSession;
        this.seriesConverged = seriesConverged();
        this.copy = practiceCopy();
        // Every text property starts empty so it holds a value until Resolve fills them below.
        this.Title = string.Empty;
        this.Intro = string.Empty;
        this.State = string.Empty;
        this.CopyAge = string.Empty;
        this.SwitchLabel = string.Empty;
        this.ResumeLabel = string.Empty;
        this.ClearLabel = string.Empty;
        this.RefreshWarning = string.Empty;
        this.SeriesConvergedNote = string.Empty;
        this.Resolve();
    }

    public ILocaliser Localiser { get; }

    public bool IsTrainingSession { get; }

    public string Title { get; private set; }

    public string Intro { get; private set; }

    public string State { get; private set; }

    public string CopyAge { get; private set; }

    /// <summary>The switch's own label — points at what pressing it DOES.</summary>
    public string SwitchLabel { get; private set; }

    public string ResumeLabel { get; private set; }

    public string ClearLabel { get; private set; }

    /// <summary>
    /// Resume is offered only outside a training session, only while a copy is held, and only if
    /// the actor currently returned holds the resume permission.
    /// </summary>
    public bool IsResumeVisible =>
        !this.IsTrainingSession && this.copy.Held && this.Holds(Permissions.TrainingResume);

    public bool IsClearVisible => this.Holds(Permissions.TrainingClear);

    public string RefreshWarning { get; private set; }

    /// <summary>
    /// Shown only outside training, and only when the localised warning text is not empty.
    /// </summary>
    public bool HasRefreshWarning => !this.IsTrainingSession && this.RefreshWarning.Length > 0;

    public string SeriesConvergedNote { get; private set; }

    public bool HasSeriesConvergedNote => this.seriesConverged > 0;

    public bool HasStatus => this.Status.Length > 0;

    public bool HasStatusDetail => this.StatusDetail.Length > 0;

    /// <summary>Enters training fresh from outside training, or leaves it while training.</summary>
    public async Task SwitchAsync(CancellationToken cancellationToken = default)
    {
        // With no actor the call returns quietly, leaving Status unchanged and raising no
        // notification; ResumeAsync and ClearAsync behave the same way.
        if (this.actor() is not { } resolved)
        {
            return;
        }

        // Inside a training session the switch asks to leave; outside one it asks for a fresh
        // entry. ConfigureAwait(true) resumes on the captured context, so Report sets properties
        // and notifies there.
        GuardedOutcome<TrainingModeOutcome> outcome = await this.set.InvokeAsync(
            resolved,
            this.IsTrainingSession ? TrainingModeRequest.Leaving : TrainingModeRequest.Fresh,
            cancellationToken).ConfigureAwait(true);
        this.Report(outcome);
    }

    public string Status { get; private set; } = string.Empty;

    public string StatusDetail { get; private set; } = string.Empty;

    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        if (this.actor() is not { } resolved)
        {
            return;
        }

        GuardedOutcome<TrainingModeOutcome> outcome = await this.resume
            .InvokeAsync(resolved, TrainingModeRequest.Resume, cancellationToken)
            .ConfigureAwait(true);
        this.Report(outcome);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (this.actor() is not { } resolved)
        {
            return;
        }

        GuardedOutcome<ClearTrainingDataOutcome> outcome =
            await this.clear.InvokeAsync(resolved, default, cancellationToken).ConfigureAwait(true);
        // RefusedInTraining is tested before Cleared, so a result with both flags set reports the
        // refusal; if neither flag is set, the text is ClearFailed.
        this.Status = outcome.Verdict is not GuardVerdict.Executed
            ? this.Localiser.Text(RefusalKey(outcome.Verdict))
            : outcome.Result.RefusedInTraining
                ? this.Localiser.Text(TrainingStringKeys.ClearRefusedInTraining)
                : outcome.Result.Cleared
                    ? this.Localiser.Text(TrainingStringKeys.Cleared)
                    : this.Localiser.Text(TrainingStringKeys.ClearFailed);
        // A clear outcome has no detail text, so any detail left by an earlier switch or resume is
        // wiped.
        this.StatusDetail = string.Empty;
        this.Announce();
    }

    protected override void Resolve()
    {
        this.Title = this.Localiser.Text(TrainingStringKeys.Title);
        this.Intro = this.Localiser.Text(TrainingStringKeys.Intro);
        this.State = this.Localiser.Text(this.IsTrainingSession
            ? TrainingStringKeys.StateTraining
            : TrainingStringKeys.StateLive);
        this.CopyAge = this.CopyAgeText();
        this.SwitchLabel = this.Localiser.Text(this.IsTrainingSession
            ? TrainingStringKeys.Leave
            : TrainingStringKeys.StartFresh);
        this.ResumeLabel = this.Localiser.Text(TrainingStringKeys.Resume);
        this.ClearLabel = this.Localiser.Text(TrainingStringKeys.Clear);
        this.RefreshWarning = this.Localiser.Text(TrainingStringKeys.RefreshWarning);
        this.SeriesConvergedNote = this.Localiser.Text(TrainingStringKeys.NumbersBeforeThisBuild);
    }

    /// <summary>
    /// Only LicenceLocked has its own back-office text; every other verdict that is not Executed
    /// shares the generic refusal text.
    /// </summary>
    private static ResourceKey RefusalKey(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.LicenceLocked => AccessStringKeys.LockedBackOffice,
        _ => TrainingStringKeys.Refused,
    };

    private void Report(GuardedOutcome<TrainingModeOutcome> outcome)
    {
        if (outcome.Verdict is not GuardVerdict.Executed)
        {
            this.Status = this.Localiser.Text(RefusalKey(outcome.Verdict));
            this.StatusDetail = string.Empty;
            this.Announce();
            return;
        }

        TrainingModeOutcome result = outcome.Result;
        // Any entry value not listed here, including ones added later, falls through to
        // EnterFailed.
        this.Status = this.Localiser.Text(result.Entry switch
        {
            TrainingEntryOutcome.Applied => TrainingStringKeys.RestartRequired,
            TrainingEntryOutcome.RefusedPepperDiffers => TrainingStringKeys.ResumeRefusedPepper,
            TrainingEntryOutcome.RefusedNothingToResume => TrainingStringKeys.ResumeRefusedUnreadable,
            _ => TrainingStringKeys.EnterFailed,
        });
        // The failure text becomes the detail line; HasStatusDetail is true only when that text is
        // not empty.
        this.StatusDetail = result.Failure;
        this.Announce();
    }

    private void Announce()
    {
        // An operation may have created or removed the copy, so it is read again here. Labels are
        // not re-resolved and are not notified.
        this.copy = this.practiceCopy();
        this.CopyAge = this.CopyAgeText();
        this.Notify(nameof(this.CopyAge));
        this.Notify(nameof(this.IsResumeVisible));
        this.Notify(nameof(this.IsClearVisible));
        this.Notify(nameof(this.Status));
        this.Notify(nameof(this.HasStatus));
        this.Notify(nameof(this.StatusDetail));
        this.Notify(nameof(this.HasStatusDetail));
    }

    /// <summary>
    /// A copy with an instant fills the "when" placeholder in CopyAge; without an instant, CopyNone
    /// is shown.
    /// </summary>
    private string CopyAgeText() => this.copy.Instant is { } instant
        ? this.Localiser.Text(TrainingStringKeys.CopyAge, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["when"] = Rendered(instant),
        })
        : this.Localiser.Text(TrainingStringKeys.CopyNone);

    /// <summary>
    /// The actor is resolved again on each call, so a missing actor hides both Resume and Clear.
    /// </summary>
    private bool Holds(PermissionKey permission) => this.actor()?.Permissions.Has(permission) ?? false;

    /// <summary>
    /// "g" is the culture's short date followed by its short time, applied after converting the
    /// instant to local time.
    /// </summary>
    private static string Rendered(DateTimeOffset instant) => instant.LocalDateTime.ToString(
        "g",
        System.Globalization.CultureInfo.CurrentCulture);
}
