/*
 * Loads each sector's sample product rows from JSON embedded in the assembly and keeps them in a
 * cache after the first read. Load goes through the cache to Read, which builds the resource name
 * and passes it to ReadEmbedded. ReadEmbedded requires a JSON array of objects whose every
 * property is a known product column with a string value. Any other shape throws
 * InvalidDataException naming the resource and the 1-based row.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Sample import files, one per sector.
///
/// They live as embedded resources rather than on disk, so every runtime that carries this
/// assembly carries the samples too.
/// </summary>
[EditionFeature(Feature.Catalog)]
public static class ImportSamples
{
    public const string Generic = "generic";

    public const string Supermart = "supermart";
    public const string Electronics = "electronics";
    public const string Pharmacy = "pharmacy";
    public const string Garments = "garments";

    /// <summary>
    /// What every sample marks itself with, so a catalogue that picks one up can tell, later,
    /// that it was never real stock.
    /// </summary>
    public const string SkuPrefix = "SAMPLE-";

    public const string BarcodePrefix = "20";

    /// <summary>
    /// ResourceName joins this root, the sector and ".json", so "pharmacy" becomes the root
    /// followed by "pharmacy.json".
    /// </summary>
    private const string ResourceRoot = "TalroVia.Application.Interchange.Products.Samples.";

    private static readonly string[] Sectors =
    [
        Generic,
        Supermart,
        Electronics,
        Pharmacy,
        Garments,
    ];

    /// <summary>
    /// Read once per sector.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> Cache =
        new(StringComparer.Ordinal);

    public static IReadOnlyList<string> All => Sectors;

    public static string ResourceName(string sector)
    {
        ArgumentNullException.ThrowIfNull(sector);
        return ResourceRoot + sector + ".json";
    }

    /// <summary>
    /// The rows of <paramref name="sector"/>'s sample, as raw column→text maps.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> Load(string sector)
    {
        ArgumentNullException.ThrowIfNull(sector);
        // Load does not check the sector against Sectors, so an unknown one fails in ReadEmbedded
        // for lack of a resource; a read that throws stores nothing, so the next call tries again.
        return Cache.GetOrAdd(sector, Read);
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, string>> Read(string sector)
    {
        return ReadEmbedded(ResourceName(sector));
    }

    internal static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadEmbedded(string name)
    {
        using Stream stream = typeof(ImportSamples).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidDataException(FormattableString.Invariant($"The build carries no embedded {name}."));

        using JsonDocument document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(FormattableString.Invariant($"{name} is not a JSON array."));
        }

        List<IReadOnlyDictionary<string, string>> rows = new();
        // Counted before the kind check, so the first element is reported as row 1.
        int ordinal = 0;
        foreach (JsonElement element in document.RootElement.EnumerateArray())
        {
            ordinal++;
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(FormattableString.Invariant($"{name} row {ordinal} is not a JSON object."));
            }

            // Ordinal keys are case-sensitive, matching the ordinal comparers that
            // ImportSampleSelection uses when it looks these rows up.
            Dictionary<string, string> row = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                // One unknown column rejects the whole resource rather than being skipped.
                if (ProductImportColumns.Find(property.Name) is null)
                {
                    throw new InvalidDataException(
                        string.Create(CultureInfo.InvariantCulture, $"{name} row {ordinal} names '{property.Name}', which is not a product column."));
                }

                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException(
                        string.Create(CultureInfo.InvariantCulture, $"{name} row {ordinal} column '{property.Name}' is not a string."));
                }

                // A name repeated within one object keeps its last value; the fallback to empty
                // never applies here, because the kind check above already rejected everything but
                // strings.
                row[property.Name] = property.Value.GetString() ?? string.Empty;
            }

            rows.Add(row);
        }

        return rows;
    }
}
