using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// The shift's cart write: a sale made under the handle. The guard runs before the cart is
/// touched, as for every operation.
/// </summary>
public sealed class AddCartLineOperation(
  ICartLineEntry cart,
  Func<Guid, bool> isParent,
  IAuditWriter audit,
  Guid branchUid,
  Guid? registerUid,
  Func<BusinessType>? businessType = null,
  Func<Guid, bool>? familyHoldsStock = null,
  IProductAvailability? availability = null)
  : GuardedOperation<CartEntryRequest, CartEntryResult>(audit, branchUid, registerUid)
{
  private readonly ICartLineEntry cart = cart ?? throw new ArgumentNullException(nameof(cart));
  private readonly Func<Guid, bool> isParent = isParent ?? throw new ArgumentNullException(nameof(isParent));
  /// <summary>
  /// Without a business type supplied, the operation sees Unspecified instead of failing on a null
  /// delegate.
  /// </summary>
  private readonly Func<BusinessType> businessType = businessType ?? (() => BusinessType.Unspecified);
  /// <summary>
  /// Without a family check supplied, no family is treated as holding stock, so this refusal never
  /// fires.
  /// </summary>
  private readonly Func<Guid, bool> familyHoldsStock = familyHoldsStock ?? (_ => false);
  /// <summary>
  /// Null turns the availability check off: every product counts as available.
  /// </summary>
  private readonly IProductAvailability? availability = availability;

  protected override PermissionKey RequiredPermission => Permissions.SalesCreate;
  protected override OriginationClass Originates => OriginationClass.None;
  protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

  protected override Task<CartEntryResult> ExecuteAsync(UserActor actor, CartEntryRequest request,
    CancellationToken cancellationToken)
  {
    // A group adds none of its rows; it stands for them.
    if (request.ProductUid is { } probed && isParent(probed))
    {
      // Refusals return line -1 and leave the cart untouched; the checks run in order, so a parent
      // is reported before any availability or price verdict.
      return Task.FromResult(new CartEntryResult(CartEntryVerdict.RefusedIsParent, -1, null, null, null));
    }

    // A product that is no longer available is refused here rather than billed.
    if (availability is not null && request.ProductUid is { } probe && !availability.IsAvailable(probe))
    {
      return Task.FromResult(new CartEntryResult(CartEntryVerdict.RefusedProductUnavailable, -1, null, null, null));
    }
    // A row whose family holds the stock is refused; stock arrives under the product itself.
    if (request.ProductUid is { } family && familyHoldsStock(family))
    {
      return Task.FromResult(new CartEntryResult(CartEntryVerdict.RefusedFamilyHoldsStock, -1, null, null, null));
    }

    // A catalog sale without a serial is a sale at the price on file, so a zero price is refused.
    if (request.ProductUid is not null && request.SerialUid == null && request.UnitPrice.IsZero)
    {
      // Only catalog lines without a serial reach this check; a serial sale or a line with no
      // product passes through with a zero price.
      return Task.FromResult(new CartEntryResult(CartEntryVerdict.RefusedPriceIsZero, -1, null, null, null));
    }

    // Only a request that passed every check reaches the cart.
    return Task.FromResult(cart.AddLine(request));
  }
}
