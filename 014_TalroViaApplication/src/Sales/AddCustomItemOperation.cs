using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The line the cashier types the till does not carry.
///
/// <para>The composition root supplies the part this class cannot know: whether
/// the entered price already carries the tax, which is the catalogue's
/// <c>tax_incl_by_default</c> — the toggle, the same source the priced-product
/// path reads. Taking a <see cref="Func{TResult}"/> rather than the setting's
/// service keeps this class to <c>Application.Settings</c> + <c>Application.Sales</c>,
/// which is what its project references say.</para>
/// </summary>
///
/// <param name="cart">The cart a cashier panel carries.</param>
/// <param name="isOffered">The sale's flag, re-read at invoke time; <c>null</c> = always offered.</param>
public sealed class AddCustomItemOperation(
    ICartLineEntry cart,
    Func<bool> priceIsTaxInclusive,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    Func<bool>? isOffered = null)
    : GuardedOperation<CustomItemRequest, CartEntryResult>(audit, branchUid, registerUid)
{
    /// <summary>Mirrors the receipt column's cap; the line cannot be longer anyway.</summary>
    public const int MaxDescriptionLength = 120;

    private readonly ICartLineEntry cart = cart ?? throw new ArgumentNullException(nameof(cart));
    private readonly Func<bool> priceIsTaxInclusive =
        priceIsTaxInclusive ?? throw new ArgumentNullException(nameof(priceIsTaxInclusive));

    protected override PermissionKey RequiredPermission => Permissions.SalesCustomItem;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override async Task<CartEntryResult> ExecuteAsync(
        UserActor actor, CustomItemRequest request, CancellationToken cancellationToken)
    {
        // The offered flag is read on each invoke, so a change to the setting applies to the next
        // line without rebuilding the operation.
        if (isOffered is not null && !isOffered())
        {
            return new CartEntryResult(CartEntryVerdict.RefusedNotOffered, -1, null, null, null);
        }

        // The description is trimmed before the length check, so whitespace-only text counts as
        // empty and a 121-character entry is refused even if the receipt could cut it.
        var description = (request.Description ?? string.Empty).Trim();
        if (description.Length == 0 || description.Length > MaxDescriptionLength)
        {
            return new CartEntryResult(CartEntryVerdict.Unavailable, -1, null, null, null);
        }

        // "No price, cannot sell" is the structural rule the bucket item rides:
        // a free line is not a sale at all.
        if (request.UnitPrice.ScaledUnits <= 0)
        {
            return new CartEntryResult(CartEntryVerdict.RefusedNoPrice, -1, null, null, null);
        }

        // Only a positive quantity in a whole-number base unit is accepted: a unit with decimal
        // places or a factor other than 1, such as a pack of 6, is refused.
        if (!request.Quantity.IsSpecified || request.Quantity.IsZero || request.Quantity.IsNegative
            || request.Quantity.Unit.DecimalPlaces != 0 || request.Quantity.Unit.FactorToBase != 1)
        {
            return new CartEntryResult(CartEntryVerdict.RefusedQuantity, -1, null, null, null);
        }

        // The tax-inclusive setting is read at the moment the line is added, not when the
        // operation is built.
        var result = cart.AddLine(new CartEntryRequest(
            ProductUid: null,
            Description: description,
            Sku: string.Empty,
            Quantity: request.Quantity,
            UnitPrice: request.UnitPrice,
            PriceIsTaxInclusive: priceIsTaxInclusive(),
            MergeWithMatchingLine: false,
            AffectsStock: false));

        // Nothing is audited when the cart refuses the line; the cart's own result is returned as
        // it is.
        if (!result.Added)
        {
            return result;
        }

        // The audit is written only after the line is in the cart, so a failing audit write leaves
        // the line added. The values are formatted with the invariant culture so that the scaled
        // integers read the same on every machine.
        await AuditAsync(actor, AuditAction.CustomItemAdded, AuditEntityType.Sale,
                null, AuditValue.Absent,
                AuditValue.FromText(System.FormattableString.Invariant(
                    $"qty_e6={request.Quantity.ScaledUnits};unit_price_e4={request.UnitPrice.ScaledUnits};item={description}")),
                cancellationToken)
            .ConfigureAwait(false);

        return result;
    }
}
