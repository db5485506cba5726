using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The small personal catalogue's administration set: create,
/// edit, archive and restore a product, and hold its barcodes — each one a
/// <see cref="GuardedOperation{TRequest,TOutcome}"/>. This is the only writer through those
/// operations; a screen reaches the operation it uses.
/// </summary>
public sealed class CatalogAdministration
{
    /// <summary>
    /// These four stay null when no IPackLevelStore is composed; the matching public properties
    /// then throw instead of handing back a missing operation.
    /// </summary>
    private readonly AddPackLevelOperation? addPackLevel;
    private readonly ChangePackLevelOperation? changePackLevel;
    private readonly ArchivePackLevelOperation? archivePackLevel;
    private readonly RestorePackLevelOperation? restorePackLevel;

    /// <summary>
    /// Composes the administration set over the store and the values its operations need.
    /// </summary>
    /// <param name="products">The catalogue to write through.</param>
    /// <param name="barcodes">Checked for a barcode another product holds already.</param>
    /// <param name="sequences">The company sequence a generated barcode's code draws on.</param>
    /// <param name="units">The unit a product counts stock in.</param>
    /// <param name="stock">The remaining items, counted when archiving needs to know.</param>
    /// <param name="movements">Checked by a product edit.</param>
    /// <param name="ids">Mints the new product's id.</param>
    /// <param name="audit">The audit trail every change is written through.</param>
    /// <param name="branchUid">The branch this runs at, fixed at composition.</param>
    /// <param name="registerUid">The session's register, when there is one — `null` otherwise.</param>
    /// <param name="branchRole">
    /// Reads `branches.role` — the coordinator's authority to create here and nowhere else.
    /// `null` only from a test building this directly; the real composition reads it.
    /// </param>
    /// <param name="packLevels">The pack levels store; `null` leaves out the pack-level operations.</param>
    /// <param name="productWithBarcode">
    /// Inserts a created product and its first barcode in one database transaction:
    /// `null` only from a test building this directly (which falls back to the two writes in turn).
    /// </param>
    public CatalogAdministration(
        IProductStore products,
        IBarcodeStore barcodes,
        IBarcodeSequenceStore sequences,
        IUnitStore units,
        IStockOnHandQuery stock,
        IProductMovementHistory movements,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        IPackLevelStore? packLevels = null,
        IProductWithBarcodeWriter? productWithBarcode = null)
    {
        // sequences and the three optional arguments are not checked here, so a null sequence
        // store reaches GenerateBarcodeOperation as it stands.
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        // Create must exist before AttachTradeIn runs, because the trade-in operation is built
        // over this same instance and shares its checks and defaults.
        Create = new CreateProductOperation(
            products, barcodes, units, ids, audit, branchUid, registerUid, branchRole,
            productWithBarcode);
        // CreateForTradeIn is set through this helper rather than inline, so its private setter is
        // the only way it is ever assigned, and only here.
        AttachTradeIn(Create, products, audit, branchUid, registerUid, branchRole);
        // Edit takes packLevels even when it is null; only the four pack-level operations below
        // are left out without a store.
        Edit = new EditProductOperation(
            products, units, movements, audit, branchUid, registerUid, branchRole, packLevels);
        Archive = new ArchiveProductOperation(products, units, stock, audit, branchUid, registerUid, branchRole);
        Restore = new RestoreProductOperation(products, audit, branchUid, registerUid, branchRole);
        // AssignBarcode also takes the optional pack levels, so a barcode naming a PackUid can
        // only be resolved when a store was composed.
        AssignBarcode = new AssignBarcodeOperation(
            products, barcodes, audit, branchUid, registerUid, branchRole, packLevels);
        RemoveBarcode = new RemoveBarcodeOperation(products, barcodes, audit, branchUid, registerUid, branchRole);
        GenerateBarcode = new GenerateBarcodeOperation(
            products, barcodes, sequences, audit, branchUid, registerUid, branchRole);

        // Without a store the four fields stay null, and AddPackLevel and its siblings throw
        // NoPackLevels on first access.
        if (packLevels is not null)
        {
            addPackLevel = new AddPackLevelOperation(
                products, packLevels, units, ids, audit, branchUid, registerUid, branchRole);
            changePackLevel = new ChangePackLevelOperation(
                products, packLevels, units, audit, branchUid, registerUid, branchRole);
            archivePackLevel = new ArchivePackLevelOperation(
                products, packLevels, units, audit, branchUid, registerUid, branchRole);
            restorePackLevel = new RestorePackLevelOperation(
                products, packLevels, units, audit, branchUid, registerUid, branchRole);
        }
    }

    /// <summary>Creates a product with its type, tax and barcode checks.</summary>
    public CreateProductOperation Create { get; }

    /// <summary>Edits a product's own fields.</summary>
    public EditProductOperation Edit { get; }

    /// <summary>Archives a product.</summary>
    public ArchiveProductOperation Archive { get; }

    /// <summary>Restores a product to selling.</summary>
    public RestoreProductOperation Restore { get; }

    /// <summary>Adds a barcode to a product.</summary>
    public AssignBarcodeOperation AssignBarcode { get; }

    /// <summary>Removes a barcode, archiving it.</summary>
    public RemoveBarcodeOperation RemoveBarcode { get; }

    /// <summary>
    /// Builds a fresh company barcode for a product that has none.
    /// </summary>
    public GenerateBarcodeOperation GenerateBarcode { get; }

    /// <summary>Adds a selling way to sell the product; requires an <see cref="IPackLevelStore"/>.</summary>
    public AddPackLevelOperation AddPackLevel => addPackLevel ?? throw NoPackLevels();

    /// <summary>Changes a selling way's own fields; requires an <see cref="IPackLevelStore"/>.</summary>
    public ChangePackLevelOperation ChangePackLevel => changePackLevel ?? throw NoPackLevels();

    /// <summary>Archives a selling way; requires an <see cref="IPackLevelStore"/>.</summary>
    public ArchivePackLevelOperation ArchivePackLevel => archivePackLevel ?? throw NoPackLevels();

    /// <summary>Restores an archived selling way; requires an <see cref="IPackLevelStore"/>.</summary>
    public RestorePackLevelOperation RestorePackLevel => restorePackLevel ?? throw NoPackLevels();

    /// <summary>
    /// A pack-level operation before this administration set was composed with an
    /// <see cref="IPackLevelStore"/> — a programming error rather than a business outcome.
    /// </summary>
    private static InvalidOperationException NoPackLevels() =>
        new("This CatalogAdministration was composed without an IPackLevelStore, so it has no pack-level operations. ApplicationHost supplies one; a test fixture that wants them must too (FEAT-CAT-027).");

    /// <summary>Creates a product for a trade-in through the same creation operation.</summary>
    public CreateTradeInProductOperation CreateForTradeIn { get; private set; }

    /// <summary>
    /// Takes the freshly built create operation so trade-in creation runs through the same build,
    /// barcode and audit path.
    /// </summary>
    private void AttachTradeIn(
        CreateProductOperation create,
        IProductStore products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        TalroVia.Application.Security.BranchRoleSource? branchRole) =>
        CreateForTradeIn = new CreateTradeInProductOperation(create, products, audit, branchUid, registerUid, branchRole);

    /// <summary>
    /// Hands every operation that needs to know what a tax group comes to a way of asking — resolved
    /// against the tax on file as of the moment asked. Unset until the service is
    /// composed, so a test that does not exercise it leaves it out.
    /// </summary>
    public void UseTaxRates(Func<Guid?, Guid?, IReadOnlyList<TaxRate>> taxRatesOf)
    {
        // Create and Edit always receive the lookup; the pack-level operations receive it only
        // when they were composed, so the null checks keep this call valid either way.
        ArgumentNullException.ThrowIfNull(taxRatesOf);
        Create.TaxRatesOf = taxRatesOf;
        Edit.TaxRatesOf = taxRatesOf;
        // Archive and restore of pack levels are not handed the lookup, since only adding and
        // changing a level runs the tax-aware MRP check.
        if (addPackLevel is not null) addPackLevel.TaxRatesOf = taxRatesOf;
        if (changePackLevel is not null) changePackLevel.TaxRatesOf = taxRatesOf;
    }

    /// <summary>
    /// Reads "every new product starts as medicine" from its one configuration
    /// setting — lives in the host, since a setting is not a catalog concern.
    /// </summary>
    public void UseMedicineDefault(Func<bool> startsAsMedicine)
    {
        // The delegate is stored, not its result, so a setting changed later applies to the next
        // product created.
        ArgumentNullException.ThrowIfNull(startsAsMedicine);
        Create.MedicineByDefault = startsAsMedicine;
    }

    /// <summary>
    /// Whether a product created now starts as medicine, read afresh from the setting
    /// each time; false when no setting was composed.
    /// </summary>
    public bool NewProductsStartAsMedicine() => Create.MedicineByDefault?.Invoke() ?? false;

    /// <summary>
    /// The price-change default a new product records: read from
    /// configuration at the moment its record is first written.
    /// </summary>
    public void UsePriceChangeDefault(Func<bool> allowsPriceChange)
    {
        // As with the medicine default, the function is kept and invoked per creation, so the
        // value is the one in force when the record is first written.
        ArgumentNullException.ThrowIfNull(allowsPriceChange);
        Create.PriceChangeByDefault = allowsPriceChange;
    }

    /// <summary>
    /// Whether a product created now allows its price to be changed, read afresh from
    /// the setting each time; true when no setting was composed.
    /// </summary>
    public bool NewProductsAllowPriceChange() => Create.PriceChangeByDefault?.Invoke() ?? true;

    /// <summary>
    /// A category names the tax group a product defaults to.
    /// </summary>
    public void UseCategoryTax(Func<Guid, Guid?> defaultTaxGroupOf)
    {
        // Only Edit is given the category lookup; creation does not receive it through this
        // method.
        ArgumentNullException.ThrowIfNull(defaultTaxGroupOf);
        Edit.CategoryTaxGroupOf = defaultTaxGroupOf;
    }
}
