using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The audit rows a finalised sale chains inside its own transaction: the sale itself, and one
/// row per line sold below its minimum price, naming who authorised it.
/// </summary>
internal static class SaleAudit
{
    internal static void Append(
        DatastoreConnection connection,
        SaleDraft draft,
        SaleWriteContext context,
        AuditTerminal terminal,
        IReadOnlyList<BelowMinimumLine> belowMinimum)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(belowMinimum);

        TradeInAudit.Append(
            connection, draft, context, terminal, AuditAction.SaleCreated, AuditEntityType.Sale,
            context.DocumentUid, AuditValue.Absent, AuditValue.FromMoney(draft.Totals.Total));

        foreach (var line in belowMinimum)
        {
            TradeInAudit.Append(
                connection, draft, context, terminal, AuditAction.BelowMinimumSold, AuditEntityType.Sale,
                context.DocumentUid, AuditValue.FromMoney(line.FloorFigure), AuditValue.FromMoney(line.Figure),
                line.ApproverUid == Guid.Empty ? null : line.ApproverUid);
        }
    }
}
