/*
 * Holds one pack's size box for the pack-sizes ask. The box starts at the catalogue's count and
 * calls the owner's callback on every text change. An owner works out the total text and any
 * refusal and hands them in through Apply. Apply stores them, has the box judge itself again
 * through Judge, and raises change events only for the values that differ. TryReadCount is how the
 * typed count is read back.
 */
#nullable enable annotations

using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>One pack of the pack-sizes ask: how many of the unit below it one pack takes, typed in its own box
/// and started from the catalogue's count.</summary>
public sealed class LibraryPackSizeRow : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private bool isEdited;
    private string totalText = string.Empty;
    private string problem = string.Empty;

    internal LibraryPackSizeRow(
        ILocaliser localiser,
        IValueFormatter formatter,
        LibraryPackPick pack,
        int basis,
        string belowName,
        long catalogueCount,
        Action typed)
    {
        this.localiser = localiser;
        UnitCode = pack.UnitCode;
        Name = pack.Name;
        CatalogueFactor = pack.Factor;
        Basis = basis;
        BelowName = belowName;
        CatalogueCount = catalogueCount;
        // The whole-number rule is given the bounds 1 and 1000000. Judge makes the box show this
        // row's refusal as its error.
        Box = new InputField(InputRules.WholeNumber(formatter.Profile, 1, 1000000, false), localiser, false, null)
        {
            Judgement = Judge,
            Text = catalogueCount.ToString(CultureInfo.InvariantCulture),
        };
        // The handler is attached after the starting text is set, so the catalogue count does not
        // fire the callback.
        Box.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InputField.Text))
            {
                typed();
            }
        };
        Formatter = formatter;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal IValueFormatter Formatter { get; }

    public string UnitCode { get; }

    public string Name { get; }

    public long CatalogueFactor { get; }

    internal int Basis { get; }

    public string BelowName { get; }

    public long CatalogueCount { get; }

    public InputField Box { get; }

    public string Label => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesRow, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["pack"] = Name,
    });

    public string BoxName => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesRowName, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["pack"] = Name,
        ["below"] = BelowName,
    });

    public string CatalogueText => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesCatalogue, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = Formatter.Count(CatalogueCount),
    });

    public string TotalText => totalText;

    public string Problem => problem;

    public bool HasProblem => problem.Length > 0;

    public bool IsEdited => isEdited;

    internal void Apply(string total, string refusal, bool edited)
    {
        // Changes are measured before the fields are overwritten, so unchanged values raise no
        // event.
        var totalChanged = !string.Equals(totalText, total, StringComparison.Ordinal);
        var problemChanged = !string.Equals(problem, refusal, StringComparison.Ordinal);
        var editedChanged = isEdited != edited;
        totalText = total;
        problem = refusal;
        isEdited = edited;
        // Judge reads problem, so the new refusal must be stored before the box is reassessed.
        Box.Reassess();
        if (totalChanged)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalText)));
        }
        if (problemChanged)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Problem)));
            // HasProblem is derived from problem, so it is raised with it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasProblem)));
        }
        if (editedChanged)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
        }
    }

    internal bool TryReadCount(out long count)
        => long.TryParse(Box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count) && count >= 1;

    private InputJudgement? Judge()
    {
        // An empty problem returns no judgement, which leaves the box's own rule in charge.
        if (problem.Length <= 0)
        {
            return null;
        }
        return new InputJudgement(InputSeverity.Error, problem);
    }
}
