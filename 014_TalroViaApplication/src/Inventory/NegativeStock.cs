using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The verdict of asking whether a sale the master would allow is one the stock
/// <em>at this particular counter</em> can support.
/// </summary>
/// <param name="Verdict">
/// The policy verdict when the request is short; <see cref="NegativeStockVerdict.Sufficient"/>
/// when it is not — which every caller of Decide must check FIRST, because
/// the invariant is only about shortfall.
/// </param>
/// <param name="Available">What is at the location now — <c>null</c> when not tracked.</param>
/// <param name="Shortfall">How much <em>more</em> the sale would drive the counter negative.</param>
public readonly record struct NegativeStockDecision(
    NegativeStockVerdict Verdict,
    Quantity? Available,
    Quantity? Shortfall)
{
    /// <summary>
    /// Whether the sale may proceed as the cashier entered it — true for
    /// <see cref="NegativeStockVerdict.Sufficient"/> and
    /// <see cref="NegativeStockVerdict.Allow"/> alike, and false for blocked or
    /// awaiting approval.
    /// </summary>
    public bool MayAdd => Verdict is NegativeStockVerdict.Sufficient or
        NegativeStockVerdict.Allow;
}

/// <summary>
/// The negative-stock rail.
/// </summary>
/// <remarks>
/// The fourth deliberately pure seam of the time slice. Every enforcement point
/// (point of sale, purchase entry, transfers, adjustments) asks one question the
/// same way; the question is never asked in UI code.
///
/// Stock is tracked per location, never per business — on the books, stock is
/// transferred, never created or destroyed, and a business total can be
/// comfortably positive while the counter holding the goods is empty. Checking
/// the total would sell what the shelf does not have.
/// </remarks>
public static class NegativeStock
{
    /// <summary>
    /// The stored tokens for each policy. Kept here rather than on the enum as an
    /// attribute: an enum value must never be renamed (it is what SQLite stores,
    /// and the DB <c>CHECK</c>s it), and a fourth value is a schema change, not a
    /// refactor. <see cref="All"/> is these three and nothing else.
    /// </summary>
    private const string AllowedToken = "allowed";
    /// <summary>
    /// These strings are what the store holds, and Parse and TokenOf both switch on them, so a
    /// rename here changes what reads back from every saved row.
    /// </summary>
    private const string BlockedToken = "blocked";
    private const string ApprovalToken = "with_approval";

    /// <summary>
    /// The policy that actually applies to a lookup (resolution is
    /// exact-uid).
    /// </summary>
    /// <param name="isTracked">
    /// False for every non-<see cref="SP.ProductTypes.Product"/> type. Repair,
    /// Service and Consumable have no counter to run empty, so
    /// <see cref="NegativeStockVerdict.NotTracked"/> and <see cref="NegativeStockPolicy.Blocked"/>.
    /// </param>
    /// <param name="productOverride">The product's own setting, or <c>null</c>.</param>
    /// <param name="categoryOverride">
    /// The category's own setting, or <c>null</c> — already selected
    /// specific-before-global by the caller, so this is one optional step.
    /// </param>
    /// <param name="business">The business-level default; always set (schema DEFAULT).</param>
    public static NegativeStockPolicy Resolve(
        bool isTracked,
        NegativeStockPolicy? productOverride,
        NegativeStockPolicy? categoryOverride,
        NegativeStockPolicy business)
        => !isTracked
            ? NegativeStockPolicy.Blocked
            : productOverride ?? categoryOverride ?? business;

    /// <summary>
    /// The decision itself: the one question every enforcement point
    /// asks. <paramref name="requested"/> and the two quantities it returns are
    /// all in the product's <em>stock</em> unit (re-read per
    /// <c>QuantityMath</c>), so a line's shortfall is directly comparable across
    /// a transfer and a later sale.
    /// </summary>
    /// <param name="available">
    /// What is at the location now — <c>null</c> when not tracked,
    /// and then every policy is bypassed.
    /// </param>
    public static NegativeStockDecision Decide(
        NegativeStockPolicy policy,
        Quantity requested,
        Quantity? available)
    {
        // Untracked stock bypasses every policy: even Blocked returns Sufficient, and Available
        // and Shortfall stay null.
        if (available is not { } on)
        {
            return new(NegativeStockVerdict.Sufficient, null, null);
        }
        // Selling exactly what is on hand, leaving zero, is still Sufficient, so the policy is
        // consulted only on a real shortfall.
        if (requested <= on)
        {
            return new(NegativeStockVerdict.Sufficient, on, null);
        }

        // Always positive here; for example requesting 5 with 3 on hand gives a shortfall of 2,
        // and with -1 on hand a shortfall of 6.
        var shortfall = requested - on;
        // An enum value outside the three named policies falls to Block, so an unrecognised value
        // can never let a short sale through.
        var verdict = policy switch
        {
            NegativeStockPolicy.Allowed => NegativeStockVerdict.Allow,
            NegativeStockPolicy.Blocked => NegativeStockVerdict.Block,
            NegativeStockPolicy.AllowedWithApproval => NegativeStockVerdict.RequireApproval,
            _ => NegativeStockVerdict.Block,
        };
        // The quantity on hand is returned beside the verdict so the caller can show it even when
        // the sale is allowed.
        return new(verdict, on, shortfall);
    }

    /// <summary>
    /// Reads a stored policy token.
    /// </summary>
    /// <remarks>
    /// The schema admits exactly three tokens; a token this version does not
    /// name reads as <see cref="NegativeStockPolicy.Allowed"/>.
    /// </remarks>
    public static NegativeStockPolicy Parse(string token) => token switch
        {
            AllowedToken => NegativeStockPolicy.Allowed,
            BlockedToken => NegativeStockPolicy.Blocked,
            ApprovalToken => NegativeStockPolicy.AllowedWithApproval,
            _ => NegativeStockPolicy.Allowed,
        };

    /// <summary>
    /// The inverse of <see cref="Parse"/> — the only way a policy reaches the
    /// database.
    /// </summary>
    public static string TokenOf(NegativeStockPolicy policy) => policy switch
        {
            NegativeStockPolicy.Allowed => AllowedToken,
            NegativeStockPolicy.Blocked => BlockedToken,
            NegativeStockPolicy.AllowedWithApproval => ApprovalToken,
            var unknown => throw new ArgumentOutOfRangeException(nameof(policy), unknown,
                "That policy has no stored token, so it cannot be saved. INV-NEG-001 "
                + "names exactly three."),
        };

    /// <summary>
    /// Every policy an operator may choose. The CHECK constraint admits exactly
    /// this three; adding a fourth is a schema change, not a configuration change.
    /// </summary>
    public static IReadOnlyList<NegativeStockPolicy> All { get; } =
    [
        NegativeStockPolicy.Allowed,
        NegativeStockPolicy.AllowedWithApproval,
        NegativeStockPolicy.Blocked,
    ];
}
