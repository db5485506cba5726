using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The list of every import this shop has kept, newest first.
/// </summary>
/// <remarks>
/// <para>
/// The registry lives with the data it reports on, so it reaches every station alike:
/// the client lists the host's imports as readily as the host does, because neither
/// keeps its own.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
public sealed class ListImportRecordsOperation(
    IImportRecordReader records,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : GuardedOperation<ImportRecordsRequest, ImportRecordsPage>(audit, branchUid, registerUid)
{
    private readonly IImportRecordReader records = records ?? throw new ArgumentNullException(nameof(records));

    protected override PermissionKey RequiredPermission => Permissions.ProductImport;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override Task<ImportRecordsPage> ExecuteAsync(
        UserActor actor, ImportRecordsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Take is held between 1 and 200, so zero or a negative asks for one record and 5000 asks
        // for 200; Skip is passed on as given.
        return Task.FromResult(new ImportRecordsPage(
            records.Page(request.Skip, Math.Clamp(request.Take, 1, 200)),
            records.Count()));
    }
}
