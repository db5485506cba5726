using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.Json;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One lot a developer catalogue seeds against a product. It travels beside the
/// product rather than inside it: a lot has to name a receipt, and a row of the
/// catalogue sheets is a product and nothing else.
/// <para>
/// <paramref name="Sku"/> names the product the lot is read against. The
/// <paramref name="BatchNo"/> is the lot's ordinary merchant-entered number, and two
/// lots of one product are two shipments. The quantity must be positive, because a
/// lot of nothing is not a lot.
/// </para>
/// <para>
/// The dates are given relative to the day the catalogue is read, because the file is
/// committed and fixed dates would rot: an <c>expires_in_days</c> of 2 is "expires in
/// two days" whenever the catalogue is prepared. An empty <c>manufactured_days_ago</c>
/// leaves the lot without a manufacture date.
/// </para>
/// </summary>
[EditionFeature(Feature.PurchasingAndProcurement)]
public sealed record DevCatalogueLot(
    string Sku,
    string BatchNo,
    decimal Quantity,
    int ExpiresInDays,
    int? ManufacturedDaysAgo,
    decimal? ReceivedCost,
    decimal? Mrp);

/// <summary>
/// A lot with its dates fixed: the moment a catalogue is opened is when 2 becomes
/// "two days from now" and 30 becomes "thirty days ago".
/// </summary>
[EditionFeature(Feature.PurchasingAndProcurement)]
public sealed record DatedDevCatalogueLot(
    DevCatalogueLot Lot,
    DateOnly ExpiresOn,
    DateOnly? ManufacturedOn);

/// <summary>
/// A catalogue as <see cref="DevCatalogues.Find"/> serves it: the rows its sheet
/// holds, each keyed by the column's name — a missing column simply has no key —
/// plus the sentinel product's SKU, which a second run of one catalogue finds
/// rather than duplicating.
/// </summary>
/// <param name="Name">The catalogue's name.</param>
/// <param name="SentinelSku">The SKU of the catalogue's first product.</param>
/// <param name="Rows">The rows, keyed by the column's name.</param>
/// <param name="SheetRows">
/// The same rows as a sheet — the column names as the header, then each row's
/// cells in that order — which <see cref="ImportFileSummariser.Summarise"/> reads.
/// </param>
[EditionFeature(Feature.PurchasingAndProcurement)]
public sealed record DevCatalogue(
    string Name,
    string SentinelSku,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    IReadOnlyList<IReadOnlyList<string>> SheetRows);

[EditionFeature(Feature.PurchasingAndProcurement)]
public static class DevCatalogueLots
{
    /// <summary>
    /// The manifest name a catalogue's lot document is embedded under.
    /// </summary>
    public static string ResourceName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return DevCatalogues.ResourceName(name + ".lots");
    }

    /// <summary>
    /// The lots a catalogue ships with, read from its embedded JSON array, or none
    /// when the catalogue ships no lot document.
    /// </summary>
    public static IReadOnlyList<DevCatalogueLot> Find(string name)
    {
        var resource = ResourceName(name);
        // The lot document is embedded beside the product sheet, at the manifest name
        // "<catalogue>.lots.json" under the same root.
        using var stream = typeof(DevCatalogueLots).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            // absent is the common case, not an error: a catalogue need not ship lots.
            return [];
        }

        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException($"{resource} is not a JSON array.");
        }

        var lots = new List<DevCatalogueLot>();
        var index = 0;
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // The count starts at 1, so the messages name the lot's position in the array as a
            // person counts it.
            index++;
            lots.Add(ReadLot(resource, index, element));
        }

        return lots;
    }

    /// <summary>
    /// <paramref name="lots"/> with their dates fixed against <paramref name="today"/>,
    /// computed once: the moment a catalogue is opened is when 2 becomes "two days
    /// from now", and two questions about one lot must not be able to disagree.
    /// </summary>
    public static IReadOnlyList<DatedDevCatalogueLot> Resolve(
        IReadOnlyList<DevCatalogueLot> lots, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(lots);

        var dated = new List<DatedDevCatalogueLot>();
        foreach (var lot in lots)
        {
            // DateOnly.AddDays throws when the result falls outside the DateOnly range. So a very
            // large day count fails here and not when the lot is read.
            var expiresOn = today.AddDays(lot.ExpiresInDays);
            DateOnly? manufacturedOn = lot.ManufacturedDaysAgo is { } daysAgo
                ? today.AddDays(-daysAgo)
                : null;
            dated.Add(new DatedDevCatalogueLot(lot, expiresOn, manufacturedOn));
        }

        // Resolve returns a fresh copy, so the result does not share storage with the list it was
        // built in.
        return [.. dated];
    }

    private static DevCatalogueLot ReadLot(string resource, int index, JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"{resource} lot {index} is not a JSON object.");
        }

        // Ordinal comparison means "SKU" or "Sku" is not "sku", and the Known check above refuses
        // it.
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (Array.IndexOf(Known, property.Name) < 0)
            {
                // refused rather than skipped: a misspelt expiry column would ship
                // every lot without one.
                throw new InvalidDataException(
                    $"{resource} lot {index} names '{property.Name}', which is not a lot property.");
            }

            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(
                    $"{resource} lot {index} property '{property.Name}' is not a string.");
            }

            // Every lot property is a JSON string, numbers included. A property named twice in one
            // object keeps the later value.
            cells[property.Name] = property.Value.GetString() ?? string.Empty;
        }

        var sku = Required(resource, index, cells, "sku");
        var batchNo = Required(resource, index, cells, "batch_no");
        var quantity = Decimal(resource, index, Required(resource, index, cells, "quantity"), "quantity");
        if (quantity <= 0m)
        {
            throw new InvalidDataException(
                $"{resource} lot {index} holds no stock; a lot of nothing is not a lot.");
        }

        // A negative expires_in_days is allowed and gives a lot that had already expired on the
        // day the catalogue is read.
        var expiresInDays = Whole(resource, index, Required(resource, index, cells, "expires_in_days"), "expires_in_days");
        // An empty cell counts the same as a missing one and leaves the lot with no manufacture
        // date. A cell of spaces is not empty here, so Whole reads it and refuses it as not a
        // whole number.
        var manufacturedDaysAgo = cells.TryGetValue("manufactured_days_ago", out var manufactured) && manufactured.Length > 0
            ? (int?)Whole(resource, index, manufactured, "manufactured_days_ago")
            : null;
        if (manufacturedDaysAgo is < 0)
        {
            throw new InvalidDataException($"{resource} lot {index} is manufactured in the future.");
        }

        // manufactured after its own expiry is two contradictory dates on one row.
        if (manufacturedDaysAgo is { } daysAgo && -expiresInDays > daysAgo)
        {
            throw new InvalidDataException($"{resource} lot {index} expires before it was manufactured.");
        }

        var receivedCost = cells.TryGetValue("received_cost", out var cost) && cost.Length > 0
            ? (decimal?)Decimal(resource, index, cost, "received_cost")
            : null;
        var mrp = cells.TryGetValue("mrp", out var price) && price.Length > 0
            ? (decimal?)Decimal(resource, index, price, "mrp")
            : null;

        return new DevCatalogueLot(sku, batchNo, quantity, expiresInDays, manufacturedDaysAgo, receivedCost, mrp);
    }

    // the lot columns: the reader refuses any property not listed here.
    private static readonly string[] Known =
    [
        "sku", "batch_no", "quantity", "expires_in_days",
        "manufactured_days_ago", "received_cost", "mrp",
    ];

    private static string Required(string resource, int index, Dictionary<string, string> cells, string property)
    {
        if (!cells.TryGetValue(property, out var value) || value.Trim().Length == 0)
        {
            throw new InvalidDataException($"{resource} lot {index} has no '{property}'.");
        }

        // Both checks trim the value, so a cell of only spaces counts as missing, and padding
        // never reaches the SKU or batch number.
        return value.Trim();
    }

    private static decimal Decimal(string resource, int index, string text, string property)
    {
        // Only a sign and a decimal point are allowed, and the invariant culture is used. So
        // "1,000" and "1e3" are refused rather than read in a local format. A negative
        // received_cost or mrp still parses, since only quantity is checked for a positive value.
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
        {
            throw new InvalidDataException($"{resource} lot {index} '{property}' is not a number.");
        }

        return value;
    }

    private static int Whole(string resource, int index, string text, string property)
    {
        // With no AllowDecimalPoint, "2.0" is refused, so a day count cannot carry a fraction that
        // AddDays would drop. Spaces around the number are refused as well.
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
        {
            throw new InvalidDataException($"{resource} lot {index} '{property}' is not a whole number.");
        }

        return value;
    }
}

[EditionFeature(Feature.PurchasingAndProcurement)]
public static class DevCatalogues
{
    public const string GarmentsAndShoes = "garments-and-shoes";
    public const string Grocery = "grocery";
    public const string Pharmacy = "pharmacy";
    public const string Electronics = "electronics";
    public const string Supermarket = "supermarket";
    public const string Bakery = "bakery";
    public const string Shoes = "shoes";
    public const string Stationery = "stationery";
    public const string Cosmetics = "cosmetics";
    public const string Computers = "computers";
    public const string Appliances = "appliances";
    public const string Hardware = "hardware";
    public const string General = "general";

    // display order. Registered explicitly, so only a listed name is ever served.
    private static readonly string[] Registered =
    [
        GarmentsAndShoes, Grocery,
        Pharmacy, Electronics, Supermarket, Bakery, Shoes,
        Stationery, Cosmetics, Computers, Appliances, Hardware, General,
    ];

    private const string ResourceRoot = "TalroVia.Application.Interchange.Products.DevCatalogues.";

    /// <summary>
    /// The catalogues the wizard can seed, in display order.
    /// </summary>
    public static IReadOnlyList<string> Names => Registered;

    /// <summary>
    /// The manifest name a catalogue's product sheet is embedded under.
    /// </summary>
    public static string ResourceName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return ResourceRoot + name + ".json";
    }

    /// <summary>
    /// The catalogue <paramref name="name"/> ships with.
    /// </summary>
    /// <returns>
    /// The catalogue, or null when the name is not a registered catalogue — a name
    /// this assembly does not list is not found rather than read off whatever path it names.
    /// </returns>
    /// <exception cref="InvalidDataException">A catalogue with no sentinel row.</exception>
    public static DevCatalogue? Find(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The lookup is exact and ordinal, so "Grocery" is not "grocery" and returns null.
        if (Array.IndexOf(Registered, name) < 0)
        {
            return null;
        }

        var rows = ImportSamples.ReadEmbedded(ResourceName(name));
        // The sentinel is the first row whose sku cell is non-empty. Rows before it with no SKU
        // are skipped, not refused. A SKU made only of spaces would still count.
        var sentinel = rows.Select(row => row.GetValueOrDefault("sku") ?? string.Empty)
            .FirstOrDefault(sku => sku.Length > 0)
            ?? throw new InvalidDataException(
                $"The developer catalogue '{name}' has no row with a SKU, so a second run could not recognise it.");

        return new DevCatalogue(name, sentinel, rows, SheetOf(rows));
    }

    // the rows as a sheet: the columns some row wrote — the same set the mapping
    // knows, in its order — then one cell per column, empty where a row left it out.
    private static List<IReadOnlyList<string>> SheetOf(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        // The columns keep ProductImportColumns' order, not the order the catalogue lists them. A
        // key no known column names never reaches the sheet, though it stays in Rows.
        var columns = ProductImportColumns.All
            .Where(column => rows.Any(row => row.ContainsKey(column.Name)))
            .Select(column => column.Name)
            .ToArray();

        var sheet = new List<IReadOnlyList<string>> { columns };
        foreach (var row in rows)
        {
            // A cell a row leaves out becomes "", so every sheet row has exactly as many cells as
            // the header.
            sheet.Add(columns.Select(column => row.GetValueOrDefault(column) ?? string.Empty).ToList());
        }

        return sheet;
    }
}

/// <summary>
/// A sheet of product rows summarised ahead of an import, so a preview can show
/// what the import would do.
/// </summary>
[EditionFeature(Feature.PurchasingAndProcurement)]
public static class ImportFileSummariser
{
    /// <summary>
    /// <paramref name="excludedLines"/> are the 1-based spreadsheet lines the merchant has
    /// excluded from the import, and they are left out of every count here: a
    /// preview is the consequence of the action it precedes, and an add that will
    /// not happen must not be promised by the numbers beside a checkbox.
    /// </summary>
    public static ImportFileSummary Summarise(
        IReadOnlyList<IReadOnlyList<string>> sheetRows,
        ImportSnapshot snapshot,
        ImportEditionView view,
        IReadOnlySet<int>? excludedLines = null)
    {
        ArgumentNullException.ThrowIfNull(sheetRows);
        ArgumentNullException.ThrowIfNull(snapshot);
        // With no rows there is no header to map, so the sheet is unusable, just as a header
        // missing required columns is.
        if (sheetRows.Count == 0)
        {
            return ImportFileSummary.Unusable;
        }

        // The first row is always taken as the header. A null first row maps as a header with no
        // columns.
        var map = ProductImportMapping.Map(sheetRows[0] ?? [], view);
        if (!map.IsUsable)
        {
            return new ImportFileSummary { MissingColumns = map.Missing };
        }

        return new SummaryRun(sheetRows, snapshot, view, map, excludedLines).Build();
    }
}
