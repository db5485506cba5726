using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The operator's description of a trade-in device to be created: its name, its kind,
/// its unit, the currency it is priced in and, optionally, its brand.</summary>
[EditionFeature(Feature.Trade)]
public readonly record struct NewTradeInProduct(
    string Name,
    DeviceType Type,
    string UnitCode,
    Currency Currency,
    Guid? BrandUid = null);

/// <summary>
/// Creates a trade-in device as the one purpose-built - and therefore Trade-scoped and
/// SaleTradeIn-guarded - shape it has: a product only the trade-in coordination path may
/// originate.
///
/// <para>The product itself is created by the standard create operation; this one only shapes
/// the request and refuses any device type that is not a trade-in form.</para>
///
/// <para><c>IsIncomplete</c> is always set on the created product.</para>
/// </summary>
[EditionFeature(Feature.Trade)]
public sealed class CreateTradeInProductOperation : ProductOperation<NewTradeInProduct>
{
    /// <summary>
    /// The standard create operation that actually persists the product; this class only shapes its
    /// input.
    /// </summary>
    private readonly CreateProductOperation inner;

    internal CreateTradeInProductOperation(
        CreateProductOperation inner,
        IProductStore products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        // Fails at construction rather than on the first create call.
        ArgumentNullException.ThrowIfNull(inner);
        this.inner = inner;
    }

    protected override PermissionKey RequiredPermission => Permissions.SaleTradeIn;

    /// <summary>
    /// Only the trade-in coordination path may originate this operation.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, NewTradeInProduct request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Name is trimmed below, so a null name must fail here rather than as a null dereference.
        ArgumentNullException.ThrowIfNull(request.Name);
        ArgumentNullException.ThrowIfNull(request.UnitCode);

        // Only the three trade-in forms pass; any other device type returns NotATradeInDevice with
        // an empty uid and nothing is created.
        if (request.Type is not (DeviceType.Laptop or DeviceType.OtherElectronics or DeviceType.Phone))
        {
            return Task.FromResult(new CatalogEditOutcome(
                CatalogEditVerdict.NotATradeInDevice, Guid.Empty, default, "", default, default, ""));
        }

        // The price is zero in the requested currency, since the device is taken in rather than
        // sold at a set price.
        var product = new NewProduct
        {
            Name = request.Name.Trim(),
            Price = Money.Zero(request.Currency),
            UnitCode = request.UnitCode,
            Type = ProductType.Stocked,
            BrandUid = request.BrandUid,

            // A trade-in device is taken in, possibly serial-bearing, and must name its kind -
            // one of the three trade-in forms, or the coordinator can never recognise it.
            SerialCaptureMode = SerialCaptureMode.OneCode,
            DeviceType = request.Type,
            IsIncomplete = true
        };

        // The audit note marks the origin so trade-in creations can be told apart from ordinary
        // ones.
        return inner.CreateAsync(actor, product, "created_in=trade_in", cancellationToken);
    }
}
