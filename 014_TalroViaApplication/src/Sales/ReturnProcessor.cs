using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The product of an exchange. It holds the return document, the per-line settlement and
/// restock, the context the write is scoped to, and what the return applies against the
/// replacement goods.
/// </summary>
/// <param name="Document">The return document itself.</param>
/// <param name="Settlement">The per-sale-line settlement the return carries.</param>
/// <param name="Restock">The per-sale-line restock decision the return carries.</param>
/// <param name="Context">The sale, register, customer, and currency the write is scoped to.</param>
/// <param name="AppliedToSale">What this return applies against the replacement goods.</param>
public sealed record ExchangeReturn(
    ReturnDocument Document,
    IReadOnlyList<ReturnSettlement> Settlement,
    IReadOnlyList<ReturnRestock> Restock,
    ReturnWriteContext Context,
    Money AppliedToSale)
{
    /// <summary>
    /// A report of the window check made for the exchange, or <see langword="null"/> when
    /// none was made.
    /// </summary>
    public ExchangeWindowCheck? WindowCheck { get; init; }
}

/// <summary>
/// One exchange, as a command: every input the application assembles before the domain
/// prices the replacement.
/// </summary>
/// <param name="SaleUid">The originating sale.</param>
/// <param name="Lines">What came back, and how many of each.</param>
/// <param name="Reason">Why the goods came back, as a free-form note.</param>
/// <param name="ReplacementTotal">What the replacement goods cost.</param>
/// <param name="ApprovedBy">Who authorized the return.</param>
/// <param name="Refund">
/// Whether the leftover after <paramref name="ReplacementTotal"/> goes back to the original
/// payment method or to an account.
/// </param>
public readonly record struct NewExchange(
    Guid SaleUid,
    IReadOnlyList<ReturnedLine> Lines,
    string Reason,
    Money ReplacementTotal,
    Guid? ApprovedBy,
    RefundMode Refund = RefundMode.OriginalMethod)
{
    /// <summary>
    /// The payment method a refund is written against when <see cref="Refund"/> is
    /// <see cref="RefundMode.ToAccount"/>.
    /// </summary>
    public Guid RefundMethodUid { get; init; }

    /// <summary>Ties this request to an earlier attempt, so a replayed request is not written twice.</summary>
    public Guid IdempotencyKey { get; init; }

    /// <summary>
    /// How long the store credit from the leftover stays redeemable, or
    /// <see langword="null"/> for one that never expires.
    /// </summary>
    public Customers.StoreCreditExpiry? StoreCreditExpiry { get; init; }

    /// <summary>Whose store-credit account the leftover is credited to.</summary>
    public Guid StoreCreditCustomerUid { get; init; }

    /// <summary>Who approved the return after the return window had closed.</summary>
    public Guid? WindowApprovedBy { get; init; }
}

/// <summary>
/// One return with no replacement: same lines, same reason, same attribution, but
/// everything ends as a refund or a store credit. Carries no <c>ReplacementTotal</c>.
/// </summary>
/// <param name="SaleUid">The originating sale.</param>
/// <param name="Lines">What came back, and how many of each.</param>
/// <param name="Reason">Why the goods came back, as a free-form note.</param>
/// <param name="Note">A free-form note kept with the return.</param>
/// <param name="ApprovedBy">Who authorized the return.</param>
/// <param name="Refund">
/// <see cref="RefundMode.OriginalMethod"/> sends the credit back to the original sale's own
/// payment method(s); <see cref="RefundMode.ToAccount"/> redirects it.
/// </param>
public readonly record struct NewReturn(
    Guid SaleUid,
    IReadOnlyList<ReturnedLine> Lines,
    string Reason,
    string Note,
    Guid? ApprovedBy,
    RefundMode Refund = RefundMode.OriginalMethod)
{
    /// <summary>
    /// The payment method a refund is written against when <see cref="Refund"/> is
    /// <see cref="RefundMode.ToAccount"/>.
    /// </summary>
    public Guid RefundMethodUid { get; init; }

    /// <summary>Ties this request to an earlier attempt, so a replayed request is not written twice.</summary>
    public Guid IdempotencyKey { get; init; }

    /// <summary>
    /// How long the store credit from this return stays redeemable, or
    /// <see langword="null"/> for one that never expires.
    /// </summary>
    public Customers.StoreCreditExpiry? StoreCreditExpiry { get; init; }

    /// <summary>Whose store-credit account the credit goes to.</summary>
    public Guid StoreCreditCustomerUid { get; init; }

    /// <summary>The name of that customer, under whom a walk-in sale's store-credit return is filed.</summary>
    public string StoreCreditCustomerName { get; init; }

    /// <summary>Who approved the return after the return window had closed.</summary>
    public Guid? WindowApprovedBy { get; init; }
}
