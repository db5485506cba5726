using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>A line that already carries a discount of its own
/// ("at most one for any one line").</summary>
/// <param name="LineId">The line the operator is choosing for.</param>
/// <param name="ProductName">For the confirmation screen.</param>
/// <param name="Present">Which discounts the line already has.</param>
public sealed record DiscountConflict(
    long LineId, string ProductName, DiscountSources Present);

/// <summary>One discountable line, with the figure each discount would give if it were the only one
/// that could win ("at most one per line").
/// <see cref="DiscountChoiceQuestion.Lines"/> is <c>null</c> when no line has a real alternative.</summary>
/// <param name="LineId">Which line this alternative is about — the cart applies the
/// corresponding <see cref="DiscountChoiceResult"/> to that line alone.</param>
/// <param name="ProductName">So the operator knows which they are choosing for.</param>
/// <param name="Before">The line's figure if it is offered none of the discounts.</param>
/// <param name="Present">Which of the offered discounts the line already carries.</param>
/// <param name="Sources">The figure each source would give the line.</param>
/// <param name="BestOnly">The line's figure if the best source is offered to it alone.</param>
/// <seealso cref="DiscountChoiceResult"/>
public sealed record DiscountChoiceLine(
    long LineId, string ProductName, Money Before, DiscountSources Present,
    IReadOnlyList<DiscountSourceAmount> Sources, Money BestOnly);

/// <summary>What the cart asks the operator before applying an offer: which discounts were
/// offered, whether the bill already carries one, and for each line where the offered discounts
/// are not additive, what the line would look like with each of them alone
/// (<see cref="DiscountChoiceLine.Sources"/>, <see cref="DiscountChoiceLine.BestOnly"/>).</summary>
/// <param name="Lines">The lines with a real alternative, or <c>null</c> when there are
/// none.</param>
/// <param name="Offered">The discounts the operator stated.</param>
/// <param name="BillDiscountPresent">Whether the bill already carries one — an offered
/// discount then replaces it rather than standing beside it.</param>
/// <seealso cref="DiscountConflict"/>
public sealed record DiscountChoiceQuestion(
    IReadOnlyList<DiscountChoiceLine>? Lines,
    DiscountSources Offered,
    bool BillDiscountPresent);

/// <summary>The operator's resolution for one line: the line's resulting figure with the
/// alternative they chose.</summary>
/// <param name="LineId">The line the choice is for, keyed by its id.</param>
/// <param name="Figure">The line's figure with the chosen alternative applied.</param>
/// <param name="HeldAtMinimum">Where <c>true</c> the chosen figure is the line's floor
/// (<see cref="HeldBy"/>), not the discount's own computed figure.</param>
/// <param name="HeldBy">The floor it stops at when <paramref name="HeldAtMinimum"/> is <c>true</c>;
/// otherwise <c>null</c>.</param>
/// <param name="Applied">The alternative actually applied.</param>
public sealed record DiscountChoiceResult(long LineId, Money Figure, bool HeldAtMinimum, Money? HeldBy, DiscountSources Applied);

/// <summary>What the operator stated, and the manager approval (if any) that goes with it.</summary>
/// <param name="Discount">As stated.</param>
/// <param name="PercentageScaledUnits">The bill figure of the discount in scaled units,
/// computed by the caller.</param>
/// <param name="ApprovedBy">The manager approval whose grant (held in
/// <see cref="ApprovalGrants"/>) backs this discount, or <c>null</c> when there is none.</param>
public readonly record struct InvoiceDiscountRequest(
    ManualDiscount Discount,
    long PercentageScaledUnits,
    Guid? ApprovedBy = null);
