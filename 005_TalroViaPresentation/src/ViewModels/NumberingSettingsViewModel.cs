using TalroVia.Application.Numbering;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The numbered documents the Numbers page lists, read from the stored series, and the one draft
/// the page may have open, saved through <see cref="NumberingAdministration"/>.
/// </summary>
[EditionFeature(Feature.NumberingEditor)]
public sealed class NumberingSettingsViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly NumberingQueries queries;
    private readonly BusinessDayCalendar calendar;
    private readonly NumberingAdministration administration;
    private readonly Func<UserActor> actor;
    private readonly IValueFormatter formatter;
    private IReadOnlyList<NumberingSeriesPreview> configured = [];
    private IReadOnlyList<NumberingWarning> warnings = [];
    private NumberingChangeOutcome? lastOutcome;
    private GuardVerdict? lastGuard;

    public NumberingSettingsViewModel(
        ILocaliser localiser,
        NumberingQueries queries,
        BusinessDayCalendar calendar,
        NumberingAdministration administration,
        Func<UserActor> actor,
        IValueFormatter formatter)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.queries = queries ?? throw new ArgumentNullException(nameof(queries));
        this.calendar = calendar ?? throw new ArgumentNullException(nameof(calendar));
        this.administration = administration ?? throw new ArgumentNullException(nameof(administration));
        this.actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        Resolve();
    }

    /// <summary>One row per stored series, in the store's order; a new list after every apply.</summary>
    public IReadOnlyList<NumberingSeriesRowViewModel> Rows { get; private set; } = [];

    /// <summary>The next number the series' last "next number" save set, and the next number its counter stood at
    /// when it last gave a number before that save; null where none was set.</summary>
    public Func<Guid, (long Set, long GivenNext)?>? NextNumberSet { get; init; }

    /// <summary>The open draft, or null when no series is being edited.</summary>
    public NumberingSeriesEditorViewModel? Editor { get; private set; }

    /// <summary>What the last save asked the operator to accept before it goes through.</summary>
    public IReadOnlyList<string> Warnings { get; private set; } = [];

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>Why the last save was refused, or empty.</summary>
    public string Status { get; private set; } = string.Empty;

    public bool HasStatus => Status.Length > 0;

    /// <summary>Whether the last save was refused because the licence locks back-office changes.</summary>
    public bool SaveRefusedByLicenceLock => lastGuard == GuardVerdict.LicenceLocked;

    /// <summary>Reads every stored series with where its count stands.</summary>
    public IReadOnlyList<NumberingSeriesPreview> ReadSeries() => queries.List(calendar);

    /// <summary>Shows what <see cref="ReadSeries"/> read.</summary>
    public void Apply(IReadOnlyList<NumberingSeriesPreview> series)
    {
        ArgumentNullException.ThrowIfNull(series);
        configured = series;
        // A counter still standing where the series' last "next number" save put it has given no number since,
        // so the last number it gave is the one before that save.
        Rows = [.. series.Select(preview => new NumberingSeriesRowViewModel(localiser, formatter, preview,
            NextNumberSet?.Invoke(preview.Definition.Uid) is { } set && set.Set == preview.NextNumber ? set.GivenNext : null))];
        // An open draft whose series is gone has nothing left to save into.
        if (Editor is not null && Rows.All(row => row.SeriesUid != Editor.Draft.Uid))
        {
            Editor = null;
        }

        Notify(nameof(Rows));
        Notify(nameof(Editor));
    }

    /// <summary>Reads the series again and shows them.</summary>
    public void Reload() => Apply(ReadSeries());

    /// <summary>Opens a draft of the named series; nothing opens for a series not listed.</summary>
    public void BeginEdit(Guid seriesUid)
    {
        var row = Rows.FirstOrDefault(candidate => candidate.SeriesUid == seriesUid);
        Editor = row is null ? null : new NumberingSeriesEditorViewModel(localiser, row.Definition);
        ClearOutcome();
        Notify(nameof(Editor));
    }

    /// <summary>Drops the draft without saving.</summary>
    public void CancelEdit()
    {
        Editor = null;
        ClearOutcome();
        Notify(nameof(Editor));
    }

    /// <summary>
    /// Saves the open draft. Null when the guard refused the save (no permission, licence locked);
    /// otherwise the store's verdict. A save that needs its warnings accepted fills
    /// <see cref="Warnings"/> and is saved again with <paramref name="acceptWarnings"/>.
    /// </summary>
    public async Task<NumberingChangeVerdict?> SaveAsync(bool acceptWarnings, CancellationToken cancellationToken = default)
    {
        if (Editor is not { } editor)
        {
            return NumberingChangeVerdict.NoChange;
        }

        var draft = editor.Draft;
        var request = new SaveNumberingSeries(
            draft.Uid,
            draft.DocumentType,
            draft.BranchUid,
            draft.RegisterUid,
            draft.Prefix,
            draft.Suffix,
            draft.PaddedWidth,
            draft.StartingNumber,
            draft.Increment,
            draft.ResetPeriod,
            draft.FinancialYearStartMonth,
            draft.FinancialYearStartDay,
            draft.IsActive,
            acceptWarnings);
        var outcome = await administration.Save.InvokeAsync(actor(), request, cancellationToken).ConfigureAwait(true);
        ClearOutcome();
        lastGuard = outcome.Verdict;
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            Status = outcome.Verdict == GuardVerdict.LicenceLocked
                ? localiser.Text(AccessStringKeys.LockedBackOffice)
                : string.Empty;
            NotifyOutcome();
            return null;
        }

        lastOutcome = outcome.Result;
        warnings = outcome.Result.Verdict == NumberingChangeVerdict.ConfirmationRequired ? outcome.Result.Warnings : [];
        Resolve();
        NotifyOutcome();
        return outcome.Result.Verdict;
    }

    private void ClearOutcome()
    {
        lastOutcome = null;
        lastGuard = null;
        warnings = [];
        Warnings = [];
        Status = string.Empty;
    }

    private void NotifyOutcome()
    {
        Notify(nameof(Warnings));
        Notify(nameof(HasWarnings));
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>The words for a refused save: the fault where there is one, else what the verdict stands for.</summary>
    private string StatusOf(NumberingChangeOutcome outcome)
    {
        if (outcome.Fault != NumberingSeriesFault.None)
        {
            return localiser.Text(NumberingStringKeys.Fault(outcome.Fault));
        }

        ResourceKey? key = outcome.Verdict switch
        {
            NumberingChangeVerdict.Applied or NumberingChangeVerdict.NoChange or NumberingChangeVerdict.ConfirmationRequired => null,
            NumberingChangeVerdict.UnknownSeries or NumberingChangeVerdict.UnknownBranch or NumberingChangeVerdict.UnknownRegister
                => NumberingStringKeys.FaultUnknownSeries,
            NumberingChangeVerdict.DocumentTypeImmutable => NumberingStringKeys.FaultDocumentType,
            NumberingChangeVerdict.Invalid => SetupNumberingStringKeys.NextFailed,
            _ => NumberingStringKeys.FaultRegisterScope,
        };
        var text = key is { } words ? localiser.Text(words) : string.Empty;
        // A regime's own requirements follow the refusal, one per line.
        return outcome.RegimeRequirements.Count == 0 || text.Length == 0
            ? text
            : string.Join(Environment.NewLine, [text, .. outcome.RegimeRequirements]);
    }

    protected override void Resolve()
    {
        foreach (var row in Rows)
        {
            row.Refresh();
        }

        Editor?.Refresh();
        Warnings = [.. warnings.Select(warning => localiser.Text(NumberingStringKeys.Warning(warning)))];
        if (lastOutcome is { } outcome)
        {
            Status = StatusOf(outcome);
        }
        else if (lastGuard == GuardVerdict.LicenceLocked)
        {
            Status = localiser.Text(AccessStringKeys.LockedBackOffice);
        }
    }
}
