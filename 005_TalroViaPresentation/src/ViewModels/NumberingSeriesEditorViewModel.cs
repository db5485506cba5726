using TalroVia.Application.Numbering;
using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The draft of one series while the Numbers page edits it: starts with, ends with, digits and when
/// the count starts again. Nothing is saved until the page saves the draft.
/// </summary>
[EditionFeature(Feature.NumberingEditor)]
public sealed class NumberingSeriesEditorViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private NumberingSeriesDefinition draft;

    public NumberingSeriesEditorViewModel(ILocaliser localiser, NumberingSeriesDefinition stored)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(stored);
        this.localiser = localiser;
        draft = stored;
        Resolve();
    }

    /// <summary>The series as edited so far.</summary>
    public NumberingSeriesDefinition Draft => draft;

    public string Prefix
    {
        get => draft.Prefix;
        set => Change(draft with { Prefix = value ?? string.Empty });
    }

    public string Suffix
    {
        get => draft.Suffix;
        set => Change(draft with { Suffix = value ?? string.Empty });
    }

    public int PaddedWidth
    {
        get => draft.PaddedWidth;
        set => Change(draft with { PaddedWidth = value });
    }

    public NumberingResetPeriod ResetPeriod
    {
        get => draft.ResetPeriod;
        set => Change(draft with { ResetPeriod = value });
    }

    /// <summary>Why the draft cannot be used as it stands, or empty.</summary>
    public string Problem { get; private set; } = string.Empty;

    public bool HasProblem => Problem.Length > 0;

    private void Change(NumberingSeriesDefinition next)
    {
        if (next == draft)
        {
            return;
        }

        draft = next;
        Resolve();
        Notify(string.Empty);
    }

    protected override void Resolve()
    {
        Problem = draft.TryBuild(out _, out var fault) || fault == NumberingSeriesFault.None
            ? string.Empty
            : localiser.Text(NumberingStringKeys.Fault(fault));
    }
}
