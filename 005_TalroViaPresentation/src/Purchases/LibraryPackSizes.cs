using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Purchases;

/// <summary>
/// A catalogue pick's pack sizes as the buyer corrects them on a receipt line: one row per pack,
/// smallest first, each counting how many of the unit below it one pack holds, started from the
/// catalogue's own count. Each readable change is handed to the line as the packs' full sizes.
/// </summary>
public sealed class LibraryPackSizes : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly LibraryPick item;
    private readonly Action<IReadOnlyDictionary<string, long>> apply;
    private IReadOnlyDictionary<string, long>? handedOn;
    private string problem = string.Empty;

    public LibraryPackSizes(
        ILocaliser localiser,
        IValueFormatter formatter,
        LibraryPick item,
        Action<IReadOnlyDictionary<string, long>> apply)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(apply);
        this.localiser = localiser;
        this.formatter = formatter;
        this.item = item;
        this.apply = apply;

        // Each pack counts in the pack below it, the smallest pack in the product's own unit: a
        // catalogue of 12 and 144 asks "12 per box" and "12 boxes per carton".
        var rows = new List<LibraryPackSizeRow>();
        long belowFactor = 1;
        string belowName = item.OwnUnitName.Length > 0 ? item.OwnUnitName
            : item.BaseUnitName.Length > 0 ? item.BaseUnitName : item.BaseUnitShort;
        var packs = item.Packs.OrderBy(pack => pack.Factor).ToArray();
        for (var index = 0; index < packs.Length; index++)
        {
            var pack = packs[index];
            var count = belowFactor > 0 && pack.Factor % belowFactor == 0 ? pack.Factor / belowFactor : pack.Factor;
            rows.Add(new LibraryPackSizeRow(localiser, formatter, pack, index - 1, belowName, count, OnTyped));
            belowFactor = pack.Factor;
            belowName = pack.Name;
        }

        Rows = rows;
        handedOn = CatalogueSizes();
        Check();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LibraryPackSizeRow> Rows { get; }

    public string Title => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesTitle);

    public string Hint => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesHint);

    public string ResetLabel => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesReset);

    public string DoneLabel => localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesDone);

    /// <summary>The first row's problem, empty when every size reads.</summary>
    public string Problem => problem;

    public bool IsValid => problem.Length == 0;

    /// <summary>Whether any size differs from the catalogue's.</summary>
    public bool IsEdited => Rows.Any(row => row.IsEdited);

    /// <summary>
    /// Each pack's corrected size in the product's own unit, or null while the sizes are the
    /// catalogue's or do not all read.
    /// </summary>
    public IReadOnlyDictionary<string, long>? ToMap() => IsValid && IsEdited ? Sizes() : null;

    /// <summary>The pick with its packs at the sizes as they now stand.</summary>
    public LibraryPick Sized() => IsValid && Sizes() is { } sizes ? LibraryLines.WithSizes(item, sizes) : item;

    /// <summary>Puts every size back to the catalogue's.</summary>
    public void Reset()
    {
        foreach (var row in Rows)
        {
            row.Box.Text = row.CatalogueCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void OnTyped()
    {
        Check();
        if (!IsValid || Sizes() is not { } sizes || LibraryLines.SameSizes(sizes, handedOn ?? CatalogueSizes()))
        {
            return;
        }

        handedOn = sizes;
        apply(sizes);
    }

    /// <summary>
    /// Reads every row: a count must be whole, at least two (a pack holds more than the unit below
    /// it) and keep the pack within the largest size the box takes.
    /// </summary>
    private void Check()
    {
        var first = string.Empty;
        long below = 1;
        foreach (var row in Rows)
        {
            var refusal = string.Empty;
            var total = string.Empty;
            var edited = false;
            if (!row.TryReadCount(out var count))
            {
                refusal = localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesProblemWhole);
            }
            else if (count < 2)
            {
                refusal = localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesProblemOrder);
                edited = count != row.CatalogueCount;
            }
            else if (below > long.MaxValue / count)
            {
                refusal = localiser.Text(CatalogueLibraryBuyingStringKeys.PackSizesProblemRange);
                edited = count != row.CatalogueCount;
            }
            else
            {
                below *= count;
                edited = count != row.CatalogueCount;
                total = formatter.Count(below) + " " + item.BaseUnitShort;
            }

            row.Apply(total, refusal, edited);
            if (first.Length == 0) first = refusal;
        }

        if (!string.Equals(problem, first, StringComparison.Ordinal))
        {
            problem = first;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Problem)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEdited)));
    }

    /// <summary>Every pack's size in the product's own unit as typed, or null while a row does not read.</summary>
    private Dictionary<string, long>? Sizes()
    {
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long below = 1;
        foreach (var row in Rows)
        {
            if (!row.TryReadCount(out var count) || below > long.MaxValue / count) return null;
            below *= count;
            sizes[row.UnitCode] = below;
        }

        return sizes;
    }

    private Dictionary<string, long> CatalogueSizes() =>
        item.Packs.ToDictionary(pack => pack.UnitCode, pack => pack.Factor, StringComparer.OrdinalIgnoreCase);
}
