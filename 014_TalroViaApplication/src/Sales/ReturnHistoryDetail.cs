/*
 * Groups a return's header, document, lines, original-sale balance, movements and replacement
 * lines into one record.
 */
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public sealed record ReturnHistoryDetail(
    ReturnHistoryRow Header,
    ReturnDocument Document,
    IReadOnlyList<ReturnHistoryLine> Lines,
    ReturnOriginalBalance Original,
    IReadOnlyList<ReturnHistoryMovement> Movements,
    IReadOnlyList<ReturnReplacementLine> ReplacementLines);
