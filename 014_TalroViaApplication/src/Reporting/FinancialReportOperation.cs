using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// A guarded read that renders a financial report: the pattern for every
/// statement the reporting module answers with.
///
/// <para>What the base keeps together is what every one of them needed and
/// stated separately: the document permission and the audited refusal
/// that names the document being withheld.</para>
/// </summary>
[EditionFeature(Feature.PosLedger)]
public abstract class FinancialReportOperation<TResult> : GuardedOperation<FinancialReportRequest, TResult>
{
    protected FinancialReportOperation(IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
    }

    /// <summary>
    /// These are sealed so that every financial report needs the same base permission and audits
    /// its refusals under the same entity type.
    /// </summary>
    protected sealed override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected sealed override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <summary>A report is refused, never redacted; and the refusal is the
    /// thing to know about, so it names which document was denied.</summary>
    protected async Task<bool> PermittedAsync(UserActor actor, PermissionKey document, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Holding the document permission returns straight away, and nothing is audited.
        if (actor.Permissions.Has(document)) return true;

        // A refusal is audited against the report entity with no entity id, and the permission
        // name is recorded as the new value, so the log shows which document was withheld.
        await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, null, AuditValue.Absent,
            AuditValue.FromText(document.Name), cancellationToken).ConfigureAwait(false);

        return false;
    }
}
