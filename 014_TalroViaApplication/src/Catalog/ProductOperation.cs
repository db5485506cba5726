using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The catalog operations' shared footing: the store they write through, plus the
/// read-only comparisons the operations share. Subclasses own the lifecycle and integrity
/// checks that differ per operation.
/// </summary>
/// <remarks>
/// The refused-audit entity type is <see cref="AuditEntityType.Product"/> for every operation
/// here.
/// </remarks>
public abstract class ProductOperation<TRequest> : GuardedOperation<TRequest, CatalogEditOutcome>
{
    /// <summary>
    /// Initializes the shared footing.
    /// </summary>
    /// <param name="products">The catalogue this writes through.</param>
    /// <param name="audit">Audits every change and every refusal.</param>
    /// <param name="branchUid">The branch this runs at.</param>
    /// <param name="registerUid">The session's register, when there is one.</param>
    /// <param name="branchRole">
    /// Reads `branches.role` — `null` skips the coordinator-only gate this operation inherits.
    /// </param>
    protected ProductOperation(IProductStore products, IAuditWriter audit, Guid branchUid, Guid? registerUid , BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        // The store is required for every operation; the audit, branch and role arguments are
        // handled by the base constructor.
        ArgumentNullException.ThrowIfNull(products);
        Products = products;
    }

    /// <summary>The catalogue this writes through.</summary>
    protected IProductStore Products { get; }

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>Whether an amount falls below zero.</summary>
    protected static bool IsNegative(Money? amount) => ProductCreationRules.IsNegative(amount);

    /// <summary>
    /// Whether a price states more than the MRP it names.
    /// </summary>
    protected static bool ExceedsMrp(Money? price, Money? mrp) => ProductCreationRules.ExceedsMrp(price, mrp);

    /// <summary>
    /// Whether a price falls below the minimum it names.
    /// </summary>
    protected static bool BelowMinimum(Money? price, Money? minimum) => ProductCreationRules.BelowMinimum(price, minimum);

    /// <summary>
    /// Whether a price stated for a tax-inclusive answer comes out above a product's MRP once the
    /// tax has been added — the same price crosses the line depending on how the rate enters it.
    /// </summary>
    protected bool ExceedsMrpWithTax(
        Money? price, bool priceIsTaxInclusive, Guid? taxGroupUid, Guid? categoryUid, Money? mrp) =>
        ProductCreationRules.ExceedsMrpWithTax(
            price, priceIsTaxInclusive, taxGroupUid, categoryUid, mrp, TaxRatesOf);

    /// <summary>
    /// The tax on file to each group, as of right now — one makes the MRP check work
    /// before tax and after, as set; <see cref="CatalogAdministration"/> hands one across.
    /// </summary>
    internal Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? TaxRatesOf { get; set; }

    /// <summary>Builds the audit residue's shape from a product's own keepable fields.</summary>
    protected static string Render(Product product) => ProductAuditShape.Render(product);

    /// <summary>
    /// The device type to save once a product's serial capture is known.
    /// </summary>
    protected static DeviceType DeviceTypeFor(SerialCaptureMode mode, DeviceType requested) =>
        ProductCreationRules.DeviceTypeFor(mode, requested);

    /// <summary>
    /// The warranty covers to save, trimmed of those that say nothing.
    /// </summary>
    protected static IReadOnlyList<WarrantyCover> TrimmedCovers(IReadOnlyList<WarrantyCover> covers) =>
        ProductCreationRules.TrimmedCovers(covers);
}
