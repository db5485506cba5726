/*
 * Builds the ImportSnapshot an import checks its data against. Load copies reference data from the
 * unit, category, brand, variant and tax group stores. Only active attribute values are grouped
 * under their attribute. Product names, SKUs, barcodes, images, parents and existing variant
 * combinations come from direct SQLite queries in ReadCatalogue, which runs through the writer's
 * ReadInBackground. Walk prepares each query, passes every row to a callback and finalizes the
 * statement.
 */
namespace TalroVia.Persistence.Interchange;

using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Tax;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

[EditionFeature(Feature.DataInterchange)]
public sealed class SqliteImportSnapshotReader : IImportSnapshotSource
{
    /// <summary>
    /// Names and SKUs come from the same rows, so the two lists line up index by index.
    /// </summary>
    private const string NamesAndSkusSql = "SELECT name, sku FROM product;";
    private const string BarcodesSql = "SELECT value, product_uid FROM product_barcode;";
    private const string PicturedSql = "SELECT uid FROM product WHERE image_hash IS NOT NULL OR image IS NOT NULL;";
    /// <summary>
    /// Only products without a parent are returned.
    /// </summary>
    private const string KnownProductsSql = "SELECT uid, name FROM product WHERE parent_uid IS NULL;";

    private const string ParentCandidatesSql =
        "SELECT uid, name, unit_code, sku, parent_uid IS NOT NULL FROM product WHERE sku <> '';";

    // Ordered by variant so each child's pairs can be folded together.
    private const string VariantCoordinatesSql =
        """
        SELECT v.product_uid, p.parent_uid, a.name, val.name
        FROM variant_attribute_value v
        JOIN product p ON p.uid = v.product_uid
        JOIN product_attribute a ON a.uid = v.attribute_uid
        JOIN product_attribute_value val ON val.uid = v.value_uid
        WHERE p.parent_uid IS NOT NULL
        ORDER BY v.product_uid;
        """;

    private readonly DatastoreWriter writer;
    private readonly IUnitStore units;
    private readonly ICategoryStore categories;
    private readonly IBrandStore brands;
    private readonly IVariantStore variants;
    private readonly ITaxGroupStore taxGroups;
    private readonly Func<Guid> defaultLocationUid;
    private readonly int moneyDecimalPlaces;

    public SqliteImportSnapshotReader(
        DatastoreWriter writer,
        IUnitStore units,
        ICategoryStore categories,
        IBrandStore brands,
        IVariantStore variants,
        ITaxGroupStore taxGroups,
        Func<Guid> defaultLocationUid,
        int moneyDecimalPlaces)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(taxGroups);
        ArgumentNullException.ThrowIfNull(defaultLocationUid);

        this.writer = writer;
        this.units = units;
        this.categories = categories;
        this.brands = brands;
        this.variants = variants;
        this.taxGroups = taxGroups;
        this.defaultLocationUid = defaultLocationUid;
        // The value is clamped, so 6 becomes 4 and -1 becomes 0.
        this.moneyDecimalPlaces = Math.Clamp(moneyDecimalPlaces, 0, 4);
    }

    public ImportSnapshot Load()
    {
        var loadedUnits = this.units.List()
            .Select(unit => new ImportUnit(
                unit.Code,
                unit.DecimalPlaces,
                unit.IsArchived,
                unit.Abbreviation,
                unit.Name))
            .ToList();

        var loadedCategories = this.categories.List()
            .Select(category => new ImportCategory(
                category.Uid,
                category.Name,
                category.ParentUid,
                category.IsArchived))
            .ToList();

        var loadedBrands = this.brands.List()
            .Select(brand => new ImportBrand(brand.Uid, brand.Name, brand.IsArchived))
            .ToList();

        // Maps each attribute uid to its active values and is filled in the order ValuesWithUsage
        // returns them.
        var valuesByAttribute = new Dictionary<Guid, List<ImportAttributeValue>>();
        foreach (var usage in this.variants.ValuesWithUsage())
        {
            // ValuesWithUsage reports archived values too; the import only sees live ones.
            if (usage.Value.State != TalroVia.Domain.Catalog.ProductState.Active)
                continue;

            if (!valuesByAttribute.TryGetValue(usage.Value.AttributeUid, out var values))
            {
                values = [];
                valuesByAttribute[usage.Value.AttributeUid] = values;
            }

            values.Add(new ImportAttributeValue(usage.Value.Uid, usage.Value.Name));
        }

        var loadedAttributes = this.variants.Attributes(includeArchived: false)
            .Select(attribute => new ImportAttribute(
                attribute.Uid,
                attribute.Name,
                valuesByAttribute.TryGetValue(attribute.Uid, out var values) ? values : []))
            .ToList();

        var loadedTaxGroups = this.taxGroups.ListGroups()
            .Select(group => new ImportTaxGroup(group.Uid, group.Code, group.Name, group.IsAdoptable))
            .ToList();

        // ReadCatalogue runs with the connection that the writer passes in, and its results come
        // back in a single Catalogue.
        var catalogue = this.writer.ReadInBackground(ReadCatalogue);

        return new ImportSnapshot(
            loadedUnits,
            loadedCategories,
            loadedBrands,
            loadedAttributes,
            loadedTaxGroups,
            catalogue.Names,
            catalogue.Skus,
            catalogue.Barcodes,
            catalogue.Parents,
            catalogue.Variants,
            this.defaultLocationUid(),
            this.moneyDecimalPlaces,
            catalogue.Known,
            catalogue.BarcodeOwners,
            catalogue.Pictured);
    }

    private static Catalogue ReadCatalogue(DatastoreConnection connection)
    {
        var names = new List<string>();
        var skus = new List<string>();
        Walk(connection, NamesAndSkusSql, statement =>
        {
            names.Add(Text(statement, 0));
            skus.Add(Text(statement, 1));
        });

        var barcodes = new List<string>();
        // Keys are trimmed and compared without regard to case. With TryAdd the first row wins, so
        // "ABC " and "abc" map to whichever product came first. Empty values still go into the
        // barcodes list but get no owner.
        var barcodeOwners = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        Walk(connection, BarcodesSql, statement =>
        {
            var value = Text(statement, 0);
            barcodes.Add(value);
            if (value.Length > 0)
            {
                barcodeOwners.TryAdd(
                    value.Trim(),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)));
            }
        });

        var pictured = new List<Guid>();
        Walk(connection, PicturedSql, statement =>
            pictured.Add(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))));

        var known = new List<ImportKnownProduct>();
        Walk(connection, KnownProductsSql, statement =>
            known.Add(new ImportKnownProduct(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Text(statement, 1))));

        var parents = new List<ImportExistingProduct>();
        Walk(connection, ParentCandidatesSql, statement =>
            parents.Add(new ImportExistingProduct(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Text(statement, 1),
                raw.sqlite3_column_int(statement, 4) == 1,
                Text(statement, 2),
                Text(statement, 3))));

        // These locals hold the fold state: the variant and parent of the current group and the
        // attribute/value pairs collected for it so far.
        var existing = new List<ImportExistingVariant>();
        var currentParent = Guid.Empty;
        var currentVariant = Guid.Empty;
        var pairs = new List<ImportVariantPair>();

        // Adds one existing variant with the canonical key of the collected pairs and then clears
        // them. With no pairs it does nothing, so the first call before any row does nothing.
        void Close()
        {
            if (pairs.Count == 0) return;
            existing.Add(new ImportExistingVariant(
                currentParent,
                ImportVariantKeys.Canonical(pairs),
                currentVariant));
            pairs.Clear();
        }

        Walk(connection, VariantCoordinatesSql, statement =>
        {
            var variant = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
            // A new product uid starts a new group. This relies on the ORDER BY. Without it, one
            // variant's pairs could split into several entries.
            if (variant != currentVariant)
            {
                Close();
                currentVariant = variant;
                // The parent is read only on the first row of each variant.
                currentParent = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));
            }

            pairs.Add(new ImportVariantPair(Text(statement, 2), Text(statement, 3)));
        });
        // Flushes the last group, since no later row would trigger Close for it.
        Close();

        return new Catalogue(
            names, skus, barcodes, parents, existing, known, barcodeOwners, pictured);
    }

    private static void Walk(
        DatastoreConnection connection,
        string sql,
        Action<sqlite3_stmt> read)
    {
        // The statement is finalized in the finally block, so it is released even when Step or the
        // callback throws.
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
                read(statement);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// A NULL column becomes an empty string instead of null.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int column) =>
        raw.sqlite3_column_text(statement, column).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// Carries the catalogue lists and maps out of the background read so Load can build the
    /// snapshot.
    /// </summary>
    private sealed record Catalogue(
        List<string> Names,
        List<string> Skus,
        List<string> Barcodes,
        List<ImportExistingProduct> Parents,
        List<ImportExistingVariant> Variants,
        List<ImportKnownProduct> Known,
        Dictionary<string, Guid> BarcodeOwners,
        List<Guid> Pictured);
}
