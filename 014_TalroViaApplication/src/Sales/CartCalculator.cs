using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>What a promotion did to one line: the outcome itself, plus the two figures that
/// make the receipt printable.
/// <para><see cref="Benefit"/> and <see cref="RivalBenefit"/> let the UI say "save ₹15, beats the
/// coupon's ₹9" without reconstructing the calculator's arithmetic from the outcome's fields.</para>
/// <para><see cref="ReplacedOtherDiscount"/> answers "did this promotion replace another discount?"
/// as a single question.</para></summary>
public sealed record CartLinePromotion(
    string Name,
    PromotionOutcome Outcome,
    Money Benefit,
    Money RivalBenefit,
    bool HeldAtMinimum,
    bool ReplacedOtherDiscount);

/// <summary>The minimum-price notice: <c>Minimum ₹250 · You have it at ₹235.</c> Two figures,
/// always both shown. The notice is for the trader, not the customer.
/// <para>There is no amount-off here and nothing should fabricate one.</para></summary>
public readonly record struct MinimumPriceNotice(Money Minimum, Money Price);

/// <summary>One line the mode would hold: which line, why, by how much, and what the line
/// minimum was, so the cashier sees the floor that caused the hold.</summary>
public readonly record struct FloorHold(
    long LineId,
    Guid ProductUid,
    string ProductName,
    FloorHoldKind Kind,
    Money Amount,
    Money LineMinimum);

/// <summary>A per-line breach of the minimum price, with the numbers the cashier needs to fix
/// it: the unit minimum, the line minimum, the line's figure and the shortfall.</summary>
public readonly record struct BelowMinimumNotice(
    Money UnitMinimum,
    Money LineMinimum,
    Money LineFigure,
    Money Shortfall);

/// <summary>The MRP notice, reporting exactly as <see cref="MinimumPriceNotice"/> does: both
/// figures, neither softened, and no amount-off anywhere.</summary>
public readonly record struct MrpNotice(Money Mrp, Money Price);

/// <summary>A bill discount that was dropped, with the amount it would have taken and the line
/// and product it concerned, so the UI can name the loss rather than just showing the total
/// change. <see cref="Cause"/> says why it was dropped.</summary>
public readonly record struct BillDiscountDropped(
    ManualDiscount Discount,
    Money Amount,
    long LineId,
    Guid ProductUid,
    string ProductName,
    BillDiscountDropCause Cause);
