using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// What one import brought in and what of it was never stocked.
/// </summary>
/// <param name="Number">The import's number, the door to it.</param>
/// <param name="Source">What it is called — the file it read, or what it held.</param>
/// <param name="Added">How many products it brought in.</param>
/// <param name="NeverStocked">How many of them were never once in stock.</param>
/// <param name="DaysAgo">How many whole days it had been standing.</param>
[EditionFeature(Feature.ImportData)]
public sealed record ImportedNeverStocked(string Number, string Source, int Added, int NeverStocked, int DaysAgo);

/// <summary>
/// Products an import brought in that were written down and then never held in stock, for imports that
/// have stood long enough and brought in enough to be worth a word.
/// </summary>
[EditionFeature(Feature.ImportData)]
public sealed class ImportedProductsNeverStockedAlertSource : IAlertSource
{
    /// <summary>How many days an import has to have been standing.</summary>
    public const int DaysAfter = 30;

    /// <summary>An import has to have brought something worth saying something about.</summary>
    public const int MinimumAdded = 200;

    /// <summary>
    /// Only the first five imports are listed by name. The count still sums the never-stocked
    /// products of all of them.
    /// </summary>
    private const int Named = 5;

    private readonly IImportedNeverStockedReader reader;

    /// <summary>Builds the source over the reader.</summary>
    public ImportedProductsNeverStockedAlertSource(IImportedNeverStockedReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        this.reader = reader;
    }

    /// <inheritdoc />
    public AlertDefinition Definition => AlertCatalog.ImportedProductsNeverStocked;

    /// <inheritdoc />
    public Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An actor who cannot edit products sees no number against an import here either.
        if (!actor.Permissions.Has(Permissions.ProductEdit)) return Task.FromResult<AlertSourceRead?>(default);

        // The reader applies both limits: at least 30 days standing and at least 200 products
        // added.
        var read = reader.Read(now, DaysAfter, MinimumAdded);

        // The count covers every import the reader returned, not only the five that are named.
        var number = read.Sum(each => each.NeverStocked);
        IReadOnlyList<AlertItem> items = [.. read.Take(Named).Select(each => new AlertItem(
            Name: string.IsNullOrEmpty(each.Source) ? each.Number : each.Number + " - " + each.Source,
            Reference: each.Number,
            Days: each.DaysAgo))];

        // When no import qualifies, the count is zero and the list empty, rather than a null
        // result.
        return Task.FromResult<AlertSourceRead?>(new AlertSourceRead(number, items));
    }
}
