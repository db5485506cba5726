using TalroVia.Domain.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>The approval a held line is stopped on, for the desk's prompt.</summary>
public readonly record struct PendingApprovalLine(string Description, Quantity Quantity);

/// <summary>
/// A line whose price was MRP-capped, carried so the desk can show the
/// cashier the line moved without restating the page's rules.
/// </summary>
public readonly record struct MrpCappedLine(string ProductName, Money Mrp, Money Price);

/// <summary>
/// What the most recent product submission changed, read by the point-of-sale
/// page after each submission to paint its feedback without an extra round
/// trip to the desk and without re-deriving any of the desk's reasoning.
/// </summary>
/// <remarks>
/// The page never inspects cart lines, batch lists, or arithmetic to work out
/// what happened — it reads this instead.
/// </remarks>
/// <param name="Outcome">What the entry did with the code.</param>
/// <param name="Refusal">
/// When <paramref name="Outcome"/> is an access refusal, which right was
/// missing — for example an employee's code on a manager-only sale.
/// </param>
/// <param name="PricingRefusal">
/// When a product arrived but the desk refused to hold it, why — so the page
/// can say "your price list only carries retail" instead of the generic
/// pricing message.
/// </param>
/// <param name="CartRefusal">
/// When a product arrived but the cart would not take it, the book's own
/// reason — so the page can say "one cash payment at most" instead of
/// inviting a retry.
/// </param>
/// <param name="PendingMultiplier">
/// When <paramref name="Outcome"/> awaits a quantity, the factor a bare number
/// typed now would carry — so the page can show "{sold in} of {product}"
/// instead of leaving the prompt unpainted.
/// </param>
/// <param name="SearchTruncated">
/// When <paramref name="Outcome"/> was a name lookup, whether the ranked
/// score hid lower-scoring rows rather than listing all that matched — so the
/// page can say the list is partial instead of painting the ranked rows as
/// the whole answer.
/// </param>
public readonly record struct ProductEntryFeedback(
    ProductEntryOutcome Outcome,
    PermissionKey? Refusal,
    LinePricingVerdict? PricingRefusal,
    CartEntryVerdict? CartRefusal,
    decimal? PendingMultiplier,
    bool SearchTruncated)
{
    /// <summary>
    /// When a hold was squeezed down, what stock the withdrawal could take, so the page
    /// can say "only 2 left" instead of stopping at "needs approval" with nothing to back
    /// it. Null when nothing was withheld.
    /// </summary>
    public Quantity? AvailableQuantity { get; init; }

    /// <summary>
    /// The quantity the cashier asked for, so the page can name both numbers.
    /// Null when <see cref="AvailableQuantity"/> is.
    /// </summary>
    public Quantity? RequiredQuantity { get; init; }

    /// <summary>The available stock broken down into packs, when there is any to show.</summary>
    public PackBreakdownResult? AvailableBreakdown { get; init; }

    /// <summary>
    /// The name of the refused product, so the page can say whose stock is spoken for.
    /// Empty when nothing was refused.
    /// </summary>
    public string RefusedProductName { get; init; } = "";

    /// <summary>The number of the lot a refused line drew on, empty for a lot with none; null for a line on no lot.</summary>
    public string? RefusedBatchNo { get; init; }

    /// <summary>
    /// When a pack bought with its variants refused over one of their tallies,
    /// which pack — so the page can offer the pack at the price a pack costs
    /// instead of stopping at "product is unknown". Empty otherwise.
    /// </summary>
    public Guid RefusedParentUid { get; init; }

    /// <summary>The refused product itself. Empty when nothing was refused.</summary>
    public Guid RefusedProductUid { get; init; }

    /// <summary>
    /// Whether the refused product is a serialised device rather than stock the
    /// register counts — the two exhaust on different conditions.
    /// </summary>
    public bool RefusedIsDevice { get; init; }

    /// <summary>
    /// When the batch that will be sold is close to expiry but not past it, so the cashier
    /// sees the date before the sale is committed.
    /// </summary>
    public BatchChoice? NearExpiry { get; init; }

    /// <summary>
    /// When a price above the line's MRP was capped, so the cashier sees the price actually
    /// charged rather than the price they typed.
    /// </summary>
    public MrpCappedLine? MrpCapped { get; init; }

    /// <summary>
    /// The product whose minimum the withdrawal was clamped to — so the page can say so
    /// rather than painting a withdrawal that did not happen.
    /// </summary>
    public string? MinimumHeldProduct { get; init; }

    /// <summary>
    /// When a listing refused a serialised device, what kind of refusal it was.
    /// Absent for stock, which has its own exhaustion.
    /// </summary>
    public DeviceRefusalFacts? DeviceRefusal { get; init; }

    /// <summary>
    /// When <see cref="Outcome"/> is awaiting a quantity, the prompt the page completes
    /// once the cashier types it.
    /// </summary>
    public PendingQuantityPrompt? PendingQuantity { get; init; }

    /// <summary>
    /// When <see cref="Outcome"/> is awaiting a variant's identity.
    /// </summary>
    public PendingVariantChoice? PendingVariant { get; init; }

    /// <summary>
    /// When <see cref="Outcome"/> is awaiting a device's serial.
    /// </summary>
    public PendingSerialCapture? PendingSerial { get; init; }

    /// <summary>Nothing was submitted — the page's usual state.</summary>
    public static ProductEntryFeedback None { get; } =
        new(ProductEntryOutcome.Ignored, null, null, null, null, false);
}
