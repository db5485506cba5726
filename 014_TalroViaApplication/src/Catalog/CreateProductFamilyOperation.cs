using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One row of the creator's List: the parent's classification, the attributes this
/// row belongs to (a subset of the family's), and the barcode — supplied, or left
/// for the application to issue.
/// </summary>
/// <param name="Option">
/// The row's command: its Name is rendered from the parent and its coordinates, and
/// its own Sku from the family's pattern when left empty. Everything else arrives
/// filled by the creator.
/// </param>
[EditionFeature(Feature.Variants)]
public sealed record ProductFamilyOptionRequest(
    NewProduct Option,
    IReadOnlyList<VariantCoordinate> Coordinates,
    bool IssueBarcode);

/// <summary>
/// The verdict of a family creation, with every written <c>Product.Uid</c> so the
/// presentation asks for nothing back.
/// </summary>
/// <param name="MainUid"><c>Guid.Empty</c> unless <see cref="Verdict"/> is Applied.</param>
/// <param name="OptionUids">
/// The written Options' UIDs in input order, or empty unless Applied.
/// </param>
/// <param name="BarcodesIssued">
/// How many of the Options were issued a barcode — so the presenter can tell the
/// cashier how many stickers to print. 0 unless Applied.
/// </param>
/// <param name="FailedIndex">
/// The Options-list index the verdict belongs to, or <c>-1</c> for a whole-request
/// verdict (limit, malformed shape, a write-time conflict) or an Applied outcome.
/// </param>
/// <param name="ConflictingProduct">
/// The existing Product a taken-code verdict conflicts with, or <c>Guid.Empty</c>.
/// </param>
[EditionFeature(Feature.Variants)]
public readonly record struct ProductFamilyOutcome(
    CatalogEditVerdict Verdict,
    Guid MainUid,
    IReadOnlyList<Guid> OptionUids,
    int BarcodesIssued,
    int FailedIndex,
    Guid ConflictingProduct);

/// <summary>
/// The store's one complaint against a family write, raised inside its transaction
/// so a lost race between the operation's reads and its insert rolls everything
/// back and surfaces as a taken-code verdict.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class ProductFamilyConflictException : Exception
{
    /// <summary>Creates the complaint, naming which code was taken.</summary>
    public ProductFamilyConflictException(string message, bool barcodeTaken)
        : base(message) => BarcodeTaken = barcodeTaken;

    /// <summary>True for a barcode collision, false for a SKU one.</summary>
    public bool BarcodeTaken { get; }
}

/// <summary>
/// Creates one parent product and up to 200 product-type options as ATOMS — a
/// guarded operation over the catalog's fresh-insert ports. Each row is the exact
/// row the single Product save would write (<see cref="ProductCreationRules.Build"/>),
/// so the parent/child rules live once.
/// </summary>
[EditionFeature(Feature.Variants)]
// Every code ceremony — the parent's, the rows', and the whole-request
// reservations — lives BEFORE the insert; the UNIQUE indexes and the
// settle-and-retry path are the backstop.
#pragma warning disable SP0003
public sealed class CreateProductFamilyOperation : GuardedOperation<ProductFamilyRequest, ProductFamilyOutcome>
{
    /// <summary>The rows one writer creates — the measured family ceiling.</summary>
    public const int MostOptions = 200;

    /// <summary>
    /// The finite settle-and-retry budget of generated-code races: 20 consecutive
    /// races on fresh keys are misconfiguration, not luck.
    /// </summary>
    public const int MadeCodeAttempts = 20;

    private readonly IProductStore products;
    private readonly IBarcodeStore barcodes;
    private readonly IUnitStore units;
    private readonly IVariantStore variants;
    private readonly IIdGenerator ids;
    private readonly Action<Product, IReadOnlyList<GeneratedVariant>, IReadOnlyList<AuditEvent>> writeFamily;
    private readonly VariantBarcodeIssuer barcodeIssuer;
    // Optional policy readers; null when none is configured.
    private readonly Func<Guid?, Guid?, IReadOnlyList<TalroVia.Core.Monetary.TaxRate>>? taxRatesOf;
    private readonly Func<bool>? medicineByDefault;
    private readonly Func<bool>? priceChangeByDefault;
    // The variant SKU pattern and the issued-barcode prefix.
    private readonly Func<string> skuPattern;
    private readonly Func<string> barcodePrefix;

    /// <summary>Creates the operation over its targeted catalog ports.</summary>
    public CreateProductFamilyOperation(
        IProductStore products,
        IBarcodeStore barcodes,
        IUnitStore units,
        IVariantStore variants,
        IIdGenerator ids,
        Action<Product, IReadOnlyList<GeneratedVariant>, IReadOnlyList<AuditEvent>> writeFamily,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        IBarcodeSequenceStore? sequences = null,
        Func<Guid?, Guid?, IReadOnlyList<TalroVia.Core.Monetary.TaxRate>>? taxRatesOf = null,
        Func<bool>? medicineByDefault = null,
        Func<string>? skuPattern = null,
        Func<string>? barcodePrefix = null,
        Func<bool>? priceChangeByDefault = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(writeFamily);
        this.products = products;
        this.barcodes = barcodes;
        this.units = units;
        this.variants = variants;
        this.ids = ids;
        this.writeFamily = writeFamily;
        this.barcodeIssuer = new VariantBarcodeIssuer(barcodes, sequences);
        this.taxRatesOf = taxRatesOf;
        this.medicineByDefault = medicineByDefault;
        this.priceChangeByDefault = priceChangeByDefault;
        // Default pattern: the parent SKU, a dash, then the option's attribute codes.
        this.skuPattern = skuPattern ?? (static () => "{PARENT}-{CODES}");
        // With no prefix configured, issued barcodes get no prefix.
        this.barcodePrefix = barcodePrefix ?? (static () => string.Empty);
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <inheritdoc />
    protected override Task<ProductFamilyOutcome> ExecuteAsync(
        UserActor actor,
        ProductFamilyRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Make(actor, request));
    }

    private static ProductFamilyOutcome Refused(
        CatalogEditVerdict verdict,
        int failedIndex,
        Guid conflicting = default) =>
        new(verdict, Guid.Empty, Array.Empty<Guid>(), 0, failedIndex, conflicting);

    private ProductFamilyOutcome Make(UserActor actor, ProductFamilyRequest request)
    {
        var options = request.Options;
        var optionCount = options.Count;
        // Whole-request shape, coordinates, and the implied set — before any key.
        if (optionCount is < 1 or > MostOptions)
        {
            return Refused(CatalogEditVerdict.MandatoryFieldMissing, failedIndex: -1);
        }

        // The parent is a sellable unit; a barcode on its input is a malformed
        // request, never a silently dropped one.
        if (request.Main.Barcode.Length > 0)
        {
            return Refused(CatalogEditVerdict.MandatoryFieldMissing, failedIndex: -1);
        }

        var order = VariantNaming.AttributeOrder(variants);
        var keys = new string[optionCount];
        IReadOnlySet<Guid>? implied = null;
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < optionCount; index++)
        {
            var coordinates = options[index].Coordinates;
            // Each row needs at least one coordinate, and no attribute may appear twice in it. For
            // example, two sizes on one row fail here.
            if (coordinates.Count == 0
                || coordinates.Select(static each => each.AttributeUid).Distinct().Count() != coordinates.Count)
            {
                return Refused(CatalogEditVerdict.MandatoryFieldMissing, failedIndex: index);
            }

            foreach (var coordinate in coordinates)
            {
                var value = variants.FindValue(coordinate.ValueUid);
                // The value must exist and belong to the attribute it is paired with; a value
                // taken from another attribute is refused.
                if (value is null || value.AttributeUid != coordinate.AttributeUid)
                {
                    return Refused(CatalogEditVerdict.UnknownClassification, failedIndex: index);
                }
            }

            var attributes = coordinates.Select(static each => each.AttributeUid).ToHashSet();
            // The first row fixes the family's attribute set, and every later row must match it
            // exactly. So "size, color" followed by "size" alone fails at the second row.
            implied ??= attributes;
            if (!implied.SetEquals(attributes))
            {
                // A row whose attribute set differs from the family's would write
                // an identity the load contract reads back as corrupt.
                return Refused(CatalogEditVerdict.MandatoryFieldMissing, failedIndex: index);
            }

            // Keys use the store's attribute order, so the same coordinates given in a different
            // order render the same key.
            keys[index] = VariantKey.Render(coordinates, order);
            if (!seenKeys.Add(keys[index]))
            {
                // Two rows in one request on the same coordinates: the (parent,
                // key) unique index would reject the batch mid-insert — refuse
                // atomically here, naming the second occurrence.
                return Refused(CatalogEditVerdict.MandatoryFieldMissing, failedIndex: index);
            }
        }

        // Code generation races BETWEEN transactions (a concurrent writer can
        // take a fresh key the pre-check saw free): the finite budget
        // re-renders on the next attempt, a barcode losing its provisional number
        // and a gapped SKU counter being the standing cost.
        var lastOutcome = Refused(CatalogEditVerdict.SkuTaken, failedIndex: -1);
        // At most 20 attempts; each re-renders the made codes against fresh reads. When all 20 ask
        // to settle again, the last refusal is returned as it stands, so the caller always gets a
        // named verdict and never an exception for a lost race.
        for (var attempt = 0; attempt < MadeCodeAttempts; attempt++)
        {
            lastOutcome = Attempt(actor, request, order, keys, out var settleAgain);
            if (!settleAgain)
            {
                return lastOutcome;
            }
        }

        return lastOutcome;
    }

    private ProductFamilyOutcome Attempt(
        UserActor actor,
        ProductFamilyRequest request,
        IReadOnlyDictionary<Guid, int> order,
        string[] keys,
        out bool settleAgain)
    {
        settleAgain = false;
        var options = request.Options;
        var main = request.Main;
        var mainMade = false;
        // A parent SKU is generated only when none was supplied and a source exists. An empty
        // result from the source is a refusal, not a retry.
        if (main.Sku.Length == 0 && request.NextMainSku is not null)
        {
            var mainSku = request.NextMainSku();
            if (mainSku is null || mainSku.Length == 0)
            {
                return Refused(CatalogEditVerdict.SkuTaken, -1);
            }

            main = main with { Sku = mainSku };
            mainMade = true;
        }

        var parentBuild = ProductCreationRules.Build(
            actor,
            main,
            ids.NewId(),
            units,
            products,
            barcodes,
            medicineByDefault,
            priceChangeByDefault,
            taxRatesOf);
        // A refused parent build ends the attempt before any option is built, so no option verdict
        // is ever reported beside a parent failure.
        if (parentBuild.Product is not { } mainProduct)
        {
            // A SkuTaken verdict on a MADE parent code means the counter lost a
            // race — settle-and-retry. A taken BARCODE (or a limit verdict) on a
            // made code is NOT a code race: surface it, no retry.
            settleAgain = mainMade && parentBuild.Verdict == CatalogEditVerdict.SkuTaken;
            return Refused(parentBuild.Verdict, -1, parentBuild.ConflictingProduct);
        }

        // Distinctness is per TRANSACTION, not per Render: a code the pre-check
        // saw free can be inserted by a concurrent writer mid-transaction. These
        // sets plus the UNIQUE indexes (the backstop) make the write's failure
        // mode a named catalog verdict, never an opaque CommandFailed.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (mainProduct.Sku.Length > 0)
        {
            claimed.Add(mainProduct.Sku);
        }

        for (var index = 0; index < options.Count; index++)
        {
            var sku = options[index].Option.Sku;
            // The claimed set ignores case, so "ab-1" and "AB-1" count as the same SKU here. The
            // parent's SKU is claimed first, so an option equal to it is refused at that option's
            // index.
            if (sku.Length > 0 && !claimed.Add(sku))
            {
                // Only a clash with the parent's MADE code is worth another attempt.
                settleAgain = mainMade && string.Equals(
                    sku,
                    mainProduct.Sku,
                    StringComparison.OrdinalIgnoreCase);
                return Refused(CatalogEditVerdict.SkuTaken, index);
            }
        }

        // Barcode pre-claims are casing-exact; the reserved barcodes join the
        // used set.
        var usedBarcodes = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < options.Count; index++)
        {
            var barcode = options[index].Option.Barcode;
            // Supplied barcodes must differ exactly, case included. The reserved barcodes are
            // added only after this loop, so a supplied barcode that matches a reserved one is not
            // refused here.
            if (barcode.Length > 0 && !usedBarcodes.Add(barcode))
            {
                return Refused(CatalogEditVerdict.BarcodeTaken, index);
            }
        }

        if (request.ReservedBarcodes is not null)
        {
            // Added after the duplicate check and before issuing, so the issuer avoids both the
            // supplied and the reserved barcodes.
            usedBarcodes.UnionWith(request.ReservedBarcodes);
        }

        // The rows, built exactly as the single Product save would build them.
        var skuPatternValue = skuPattern();
        var variantBuilds = new Product[options.Count];
        // A conflict in the final write is worth another attempt only while a
        // made code (the parent's or a rendered option's) is involved.
        var madeCodeInvolved = mainMade;
        for (var index = 0; index < options.Count; index++)
        {
            var option = options[index];
            var sku = option.Option.Sku;
            var skuMade = false;
            if (sku.Length == 0)
            {
                var rendered = VariantSkuPattern.Render(
                    skuPatternValue,
                    mainProduct.Sku,
                    VariantNaming.CodesOf(variants, option.Coordinates, order));
                if (rendered.Length > 0)
                {
                    // Starts from the rendered pattern and avoids SKUs already in the store, the
                    // claimed set and the reserved SKUs. A null or empty result is a refusal at
                    // this row, not a retry.
                    sku = VariantNaming.TryFreeSku(products, rendered, claimed, request.ReservedSkus) ?? string.Empty;
                    if (sku.Length == 0)
                    {
                        return Refused(CatalogEditVerdict.SkuTaken, index);
                    }

                    // Set only for a rendered SKU, so a taken-SKU verdict on a supplied one is
                    // never retried.
                    skuMade = true;
                    madeCodeInvolved = true;
                }
            }

            var build = ProductCreationRules.Build(
                actor,
                option.Option with
                {
                    Name = VariantNaming.NameOf(variants, mainProduct.Name, option.Coordinates, order),
                    Sku = sku,
                    // The variant save's parent warranty mapping.
                    WarrantyCovers = request.Main.WarrantyCovers,
                },
                ids.NewId(),
                units,
                products,
                barcodes,
                medicineByDefault,
                priceChangeByDefault,
                taxRatesOf);
            if (build.Product is not { } variantProduct)
            {
                // Retried only when a rendered SKU lost a race; any other verdict on this row is
                // final.
                settleAgain = skuMade && build.Verdict == CatalogEditVerdict.SkuTaken;
                return Refused(build.Verdict, index, build.ConflictingProduct);
            }

            // The parent link and the variant key are attached after the build, so the build
            // applies the same rules as a single standalone save.
            variantBuilds[index] = variantProduct with
            {
                ParentUid = mainProduct.Uid,
                VariantKey = keys[index],
            };
        }

        var barcodePrefixValue = barcodePrefix();
        var generated = new List<GeneratedVariant>(options.Count);
        var uids = new List<Guid>(options.Count);
        var issued = 0;
        for (var index = 0; index < options.Count; index++)
        {
            var variantProduct = variantBuilds[index];
            BarcodeAssignment? assignment = null;
            var given = options[index].Option.Barcode;
            if (given.Length > 0)
            {
                assignment = new BarcodeAssignment(
                    given,
                    variantProduct.Uid,
                    BarcodeGenerator.Classify(given),
                    QuantityMultiplier: 1);
            }
            else if (options[index].IssueBarcode)
            {
                var issuedCode = barcodeIssuer.Next(barcodePrefixValue, usedBarcodes);
                // A null from the issuer refuses at this row and asks for no retry.
                if (issuedCode is null)
                {
                    return Refused(CatalogEditVerdict.BarcodeTaken, index);
                }

                assignment = new BarcodeAssignment(
                    issuedCode,
                    variantProduct.Uid,
                    BarcodeSymbology.Code128,
                    QuantityMultiplier: 1);
                // Counts only issued barcodes, not supplied ones. This count feeds BarcodesIssued
                // and the retry decision for a barcode conflict.
                issued++;
            }

            generated.Add(new GeneratedVariant(
                variantProduct,
                options[index].Coordinates,
                Array.Empty<PackLevel>(),
                assignment));
            uids.Add(variantProduct.Uid);
        }

        // The capacity holds the parent's event plus one per option.
        var events = new List<AuditEvent>(options.Count + 1)
        {
            // Every row's audit carries the request's shared note.
            AuditOf(actor, mainProduct, note: request.AuditNote, optionCount: options.Count),
        };
        // Each option's audit names the parent as its family. The parent's own entry names itself,
        // because familyOf falls back to the product's Uid.
        events.AddRange(variantBuilds.Select(
            product => AuditOf(
                actor,
                product,
                note: request.AuditNote,
                optionCount: options.Count,
                familyOf: mainProduct.Uid)));

        try
        {
            // Writes the parent, the options, their barcodes and the audit events together. Any
            // refusal returned before this line has written nothing.
            writeFamily(mainProduct, generated, events);
        }
        catch (ProductLimitReachedException)
        {
            // The pre-check raced a concurrent create to the catalog cap: a
            // rolled-back command refusal, never an opaque failure.
            return Refused(CatalogEditVerdict.ProductLimitReached, -1);
        }
        catch (ProductFamilyConflictException conflict)
        {
            // A barcode conflict is retried only when this attempt issued a barcode, since a
            // supplied barcode stays taken on every attempt. A SKU conflict is retried only when a
            // made code, the parent's or a rendered option's, was part of the write; a supplied
            // SKU would collide the same way again.
            settleAgain = conflict.BarcodeTaken ? issued > 0 : madeCodeInvolved;
            return Refused(
                conflict.BarcodeTaken ? CatalogEditVerdict.BarcodeTaken : CatalogEditVerdict.SkuTaken,
                -1);
        }

        return new ProductFamilyOutcome(
            CatalogEditVerdict.Applied,
            mainProduct.Uid,
            uids,
            issued,
            -1,
            Guid.Empty);
    }

    private AuditEvent AuditOf(UserActor actor, Product product, string note, int optionCount, Guid? familyOf = null) =>
        AuditEventOf(
            actor,
            AuditAction.ProductCreated,
            AuditEntityType.Product,
            product.Uid,
            AuditValue.Absent,
            AuditValue.FromText(
                ProductAuditShape.Render(product)
                + ";"
                + FormattableString.Invariant(
                    $"created_by=bulk_create;family={(familyOf ?? product.Uid):D};options={optionCount}")
                + (note.Length > 0 ? ";" + note : string.Empty)));
}
#pragma warning restore SP0003
