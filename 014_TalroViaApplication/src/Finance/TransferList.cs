namespace TalroVia.Application.Finance;

/// <summary>
/// One page of a vendor's transfer history plus the total across the whole window.
/// </summary>
/// <param name="Rows">
/// At most <see cref="TransferQuery.MaxRows"/> transfers, newest first.
/// </param>
/// <param name="Totals">
/// Money moved and fees for <b>all</b> matching transfers, not just
/// <paramref name="Rows"/>. See <see cref="TransferQueryService.GetAsync"/> for why the
/// two differ.
/// </param>
/// <param name="Truncated">
/// True only for the explicit date range, when more transfers matched than
/// <see cref="TransferQuery.MaxRows"/> — told apart from "showing the (N) most recent",
/// which is plainly a page rather than a warning.
/// </param>
public sealed record TransferList(IReadOnlyList<TransferRecord> Rows, TransferTotals Totals, bool Truncated);
