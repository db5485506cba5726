using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>An attribute and the values chosen for it.</summary>
[EditionFeature(Feature.Variants)]
public readonly record struct AttributeChoice(Guid AttributeUid, IReadOnlyList<Guid> ValueUids);

/// <summary>A value as the taxonomy screen shows it: the value itself, and how many variants it
/// marks.</summary>
[EditionFeature(Feature.Variants)]
public sealed record AttributeValueSummary(ProductAttributeValue Value, int VariantCount)
{
    /// <summary>
    /// A value is used once at least one variant carries it; zero means unused.
    /// </summary>
    public bool IsUsed => VariantCount > 0;
}

/// <summary>An attribute with its values.</summary>
[EditionFeature(Feature.Variants)]
public sealed record AttributeSummary(
    ProductAttribute Attribute,
    IReadOnlyList<AttributeValueSummary> Values)
{
    /// <summary>Variants marked with any of this attribute's values.</summary>
    public int VariantCount => Values.Sum(value => value.VariantCount);
}

/// <summary>The attribute-and-value taxonomy the product editor offers, inactive rows included or
/// not; the request flag asks for all when set, and for active values only otherwise. Each value
/// carries the number of variants it marks.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class ViewAttributeSummariesOperation
    : GuardedOperation<bool, IReadOnlyList<AttributeSummary>>
{
    private readonly IVariantStore variants;

    internal ViewAttributeSummariesOperation(
        IVariantStore variants,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.variants = variants;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<IReadOnlyList<AttributeSummary>> ExecuteAsync(
        UserActor actor, bool request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Inactive values are dropped unless the request flag asks for all, and the rest are
        // grouped by their attribute.
        var byAttribute = variants.ValuesWithUsage()
            .Where(usage => request || usage.Value.State == ProductState.Active)
            .ToLookup(usage => usage.Value.AttributeUid);

        List<AttributeSummary> summaries = [];
        // The same flag filters the attributes, so an active attribute may still list inactive
        // values only when all were requested.
        summaries.AddRange(variants.Attributes(request).Select(attribute =>
        {
            List<AttributeValueSummary> values = [];
            // A lookup yields an empty sequence for a missing key, so an attribute with no
            // matching values gets an empty list rather than failing.
            values.AddRange(byAttribute[attribute.Uid].Select(
                usage => new AttributeValueSummary(usage.Value, usage.Variants)));

            // The attribute's VariantCount sums its values' counts, e.g. values marking 2 and 3
            // variants give 5; a variant could be counted once per value it carries.
            return new AttributeSummary(attribute, values.AsReadOnly());
        }));

        return Task.FromResult<IReadOnlyList<AttributeSummary>>(summaries.AsReadOnly());
    }
}
