/*
 * Adds a quick "Other" line to the sale. It first checks locally that the line is offered and that
 * the name, price and quantity are acceptable. It can then create a catalog product, and runs the
 * guarded custom-item operation as the current actor. The cart's verdict is mapped into an
 * outcome. MayCreateProductAsync answers the create question separately, from permissions, the
 * entitlement lock and the branch role, and writes nothing. Once a product is created, every later
 * outcome carries its uid, so callers learn about it even when the line itself is refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Sales;

/// <summary>The gated replacement for the direct <c>AddCustomItem</c>.</summary>
public sealed class OtherItemEntry : IOtherItemEntry
{
    /// <summary>
    /// Unit for the piece quantity built from the request; the catalog request names the same unit
    /// by the string "piece".
    /// </summary>
    private static readonly Unit Piece = Unit.CreateBase("piece", 0);

    private readonly AddCustomItemOperation operation;
    /// <summary>
    /// Null means products can never be created here: MayCreateProductAsync returns false and a
    /// create request fails.
    /// </summary>
    private readonly ICounterCatalogEntry? catalog;
    private readonly IActorSource actors;
    private readonly Func<bool> isOffered;
    /// <summary>
    /// Null skips the branch-role check.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    public OtherItemEntry(
        AddCustomItemOperation operation, ICounterCatalogEntry? catalog,
        IActorSource actors, Func<bool> isOffered, BranchRoleSource? branchRole)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(isOffered);
        this.operation = operation;
        this.catalog = catalog;
        this.actors = actors;
        this.isOffered = isOffered;
        this.branchRole = branchRole;
    }

    /// <summary>Whether the button belongs on the screen now. Local, no OS call.</summary>
    public bool IsOffered => isOffered();

    /// <summary>
    /// Whether the button may also create the product. Answered WITHOUT creating anything:
    /// the button is not drawn, and no guarded record is written for an actor denied create.
    /// </summary>
    public async Task<bool> MayCreateProductAsync(CancellationToken cancellationToken = default)
    {
        if (catalog is null)
        {
            return false;
        }

        var actor = actors.BeginActionAs();
        if (!actor.Permissions.Has(Permissions.ProductCreate) ||
            actor.EntitlementLock.RefusesBlockedAction())
        {
            return false;
        }

        if (branchRole is null)
        {
            return true;
        }

        // Any role other than Client permits creation.
        return await branchRole(cancellationToken).ConfigureAwait(false) != BranchRole.Client;
    }

    public async Task<OtherItemOutcome> AddAsync(
        OtherItemRequest request, CancellationToken cancellationToken = default)
    {
        // Refused before anything is created.
        if (!isOffered())
        {
            return new OtherItemOutcome(OtherItemVerdict.NotOffered);
        }

        // A null name counts as empty. Trimming makes a whitespace-only name fail, and the
        // 120-character limit applies after trimming.
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > 120)
        {
            return new OtherItemOutcome(OtherItemVerdict.NameNotAccepted);
        }

        Money price = request.UnitPrice;
        // Both zero and negative prices are refused.
        if (price.ScaledUnits <= 0)
        {
            return new OtherItemOutcome(OtherItemVerdict.PriceNotPositive);
        }

        Quantity pieces;
        try
        {
            pieces = Quantity.FromDecimal(request.Pieces, Piece);
        }
        catch (ArgumentOutOfRangeException)
        {
            return new OtherItemOutcome(OtherItemVerdict.QuantityNotAccepted);
        }
        // Checked after conversion, so a value Quantity accepts is still refused below one piece;
        // for example, Pieces of 0.5 gives QuantityNotAccepted.
        if (request.Pieces < 1)
        {
            return new OtherItemOutcome(OtherItemVerdict.QuantityNotAccepted);
        }

        // Stays Guid.Empty unless a product is created below.
        var madeProduct = Guid.Empty;
        // The product is created before the guarded call, so a later permission refusal or failure
        // leaves it in place.
        if (request.CreateProduct)
        {
            if (catalog is null)
            {
                return new OtherItemOutcome(OtherItemVerdict.ProductNotCreated, ProductVerdict: CounterCatalogVerdict.Failed);
            }

            var created = await catalog.CreateProductAsync(
                new QuickProductRequest(name, price, "piece"), cancellationToken).ConfigureAwait(false);
            if (created.Verdict != CounterCatalogVerdict.Created)
            {
                return new OtherItemOutcome(OtherItemVerdict.ProductNotCreated, ProductVerdict: created.Verdict);
            }

            madeProduct = created.ProductUid;
        }

        // The actor is resolved again here rather than reused from MayCreateProductAsync.
        var guarded = await operation.InvokeAsync(
            actors.BeginActionAs(), new CustomItemRequest(name, price, pieces), cancellationToken).ConfigureAwait(false);

        if (guarded.Verdict == GuardVerdict.PermissionDenied)
        {
            return new OtherItemOutcome(OtherItemVerdict.PermissionRefused, ProductUid: madeProduct);
        }
        if (guarded.Verdict != GuardVerdict.Executed)
        {
            return new OtherItemOutcome(OtherItemVerdict.Failed, ProductUid: madeProduct);
        }

        var entry = guarded.Result!;
        // Cart verdicts not listed fall through to Failed.
        var verdict = entry.Verdict switch
        {
            CartEntryVerdict.Appended or CartEntryVerdict.Merged => OtherItemVerdict.Added,
            CartEntryVerdict.RefusedNotOffered => OtherItemVerdict.NotOffered,
            CartEntryVerdict.RefusedNoPrice => OtherItemVerdict.PriceNotPositive,
            CartEntryVerdict.RefusedQuantity => OtherItemVerdict.QuantityNotAccepted,
            CartEntryVerdict.RefusedFinalised or CartEntryVerdict.RefusedNotCalculable => OtherItemVerdict.CartDeclined,
            _ => OtherItemVerdict.Failed,
        };
        // Only this path sets a line index; earlier outcomes keep the default of -1.
        return new OtherItemOutcome(verdict, entry.LineIndex, ProductUid: madeProduct);
    }
}
