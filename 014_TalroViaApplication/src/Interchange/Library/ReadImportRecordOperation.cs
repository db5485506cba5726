using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Names an import by key first and number second: a key
/// is unique, a number is unique within a business day, and a caller that holds the key
/// never gets the wrong one because two days shared a number.
/// </summary>
/// <remarks>
/// <para>
/// Reads the import's own record only, so nothing that names an import has to
/// decompress somebody else's file.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
public sealed class ReadImportRecordOperation(
    IImportRecordReader records,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : GuardedOperation<ImportRecordReadRequest, ImportRecordDetail?>(audit, branchUid, registerUid)
{
    private readonly IImportRecordReader records = records ?? throw new ArgumentNullException(nameof(records));

    protected override PermissionKey RequiredPermission => Permissions.ProductImport;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override Task<ImportRecordDetail?> ExecuteAsync(
        UserActor actor, ImportRecordReadRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The reader gets both key and number and decides between them; a miss on both comes back
        // as null rather than an error.
        var import = records.Find(request.Uid, request.Number);
        if (import is null)
        {
            return Task.FromResult<ImportRecordDetail?>(null);
        }

        // Products are listed by the found record's own key, so a lookup by number still reads
        // that record's products and never another day's.
        return Task.FromResult<ImportRecordDetail?>(new ImportRecordDetail(
            import,
            records.ProductsOf(import.Uid, request.SkipProducts, Math.Clamp(request.TakeProducts, 1, 100000)),
            records.ProductCountOf(import.Uid)));
    }
}
