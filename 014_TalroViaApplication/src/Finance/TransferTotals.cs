using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// Combined money moved across every transfer in the vendor's listing window.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Moved"/> sums the amounts that actually left one till and arrived in another —
/// each transfer counted once. <see cref="Fees"/> is the bank charges taken on those
/// movements. The two stay separate: a fee is an expense for the branch, never part of
/// what moved, and conflating them would make a chargeable transfer look like extra
/// money in circulation.
/// </para>
/// <para>
/// Totals reflect <em>every</em> matching transfer, not merely the page of
/// <see cref="TransferList.Rows"/> the vendor sees — see
/// <see cref="TransferQueryService.GetAsync"/> for why.
/// </para>
/// </remarks>
public readonly record struct TransferTotals(Money Moved, Money Fees, int Count, int FeeCount);
