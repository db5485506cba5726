using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Writes a report sheet to a file. The sheet comes in already assembled by
/// the caller, so the report is not run a second time for the export.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ExportReportOperation : GuardedOperation<ReportFileRequest, ReportExportOutcome>
{
    private readonly ReportFamily family;
    private readonly IReadOnlyDictionary<ReportFormat, IReportWriter> writers;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registers;

    public ExportReportOperation(
        ReportFamily family,
        IReadOnlyDictionary<ReportFormat, IReportWriter> writers,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(writers);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(registerUid);

        this.family = family;
        this.writers = writers;
        this.audit = audit;
        this.branchUid = branchUid;
        registers = registerUid;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override PermissionKey RequiredPermission => ReportFamilyPermissions.ExportPermission(family);
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<ReportExportOutcome> ExecuteAsync(
        UserActor actor,
        ReportFileRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The emptiness test lives on the sheet, not here, so a report's
        // definition of "has anything to say" cannot drift between the screen
        // that does not offer the button and the operation that enforces it.
        var sheet = request.Sheet;
        // A null sheet is treated like an empty one: the caller gets a NothingToExport outcome
        // rather than an exception, and nothing is audited.
        if (sheet is null || sheet.IsEmpty)
        {
            return Task.FromResult(ReportExportOutcome.No(ReportExportVerdict.NothingToExport));
        }

        // A missing writer means the composition is wrong, not the request, so this throws instead
        // of returning a refused outcome.
        if (!writers.TryGetValue(request.Format, out var writer))
        {
            throw new InvalidOperationException(
                FormattableString.Invariant($"No writer is composed for report format '{request.Format}'."));
        }

        // The audit entry is queued before any file is touched. An export that is later cancelled
        // or refused by the folder is therefore still recorded as attempted.
        audit.Enqueue(new SensitiveRead(
            SensitiveReadKind.Export,
            actor.UserUid,
            branchUid,
            AuditEntityType.Report,
            null)
        {
            RegisterUid = registers(),
            Reason = FormattableString.Invariant(
                $"{family} report '{sheet.FileStem}' as {writer.Format}, {sheet.Body.Count} rows")
        }.ToEvent());

        return Task.FromResult(Write(sheet, request, writer, cancellationToken));
    }

    /// <summary>
    /// Writes to a part file and swaps it in, rather than truncating the
    /// destination in place. That is the difference between a failed export
    /// deleting last month's copy and a failed export costing nothing.
    /// </summary>
    private static ReportExportOutcome Write(ReportSheet sheet, ReportFileRequest request, IReportWriter writer, CancellationToken cancellationToken)
    {
        // With no folder configured, the path is relative to the process's current directory.
        var folder = request.Folder ?? string.Empty;
        var destination = Path.Combine(folder, sheet.FileStem + writer.Extension);
        // The part file sits beside the destination, so the move below stays within one folder.
        var scratch = destination + ".part";

        try
        {
            // An empty folder name is skipped because Directory.CreateDirectory rejects it.
            if (folder.Length > 0)
            {
                Directory.CreateDirectory(folder);
            }

            // FileMode.Create truncates any part file left behind by an earlier failure.
            // FileShare.None keeps a second concurrent export from writing into it.
            using (var stream = new FileStream(scratch, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // The stream is closed before the move, because an open handle would block it.
                writer.Write(sheet, stream, null, cancellationToken);
            }

            // The old copy is replaced only after the writer has finished without throwing. A
            // failure before this line leaves it as it was.
            File.Move(scratch, destination, overwrite: true);
            return ReportExportOutcome.Written(destination, sheet.Body.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the filter below. A cancelled export reports Cancelled
            // rather than a folder fault and is not passed to Faults.
            Discard(scratch);
            return ReportExportOutcome.No(ReportExportVerdict.Cancelled);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Faults.Report(caught, nameof(ExportReportOperation) + "." + nameof(Write));
            Discard(scratch);
            return ReportExportOutcome.No(ReportExportVerdict.FolderRefused);
        }
    }

    private static void Discard(string scratch)
    {
        try { File.Delete(scratch); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // A locked part file is not actionable for the caller and must not
            // be the reason an export reports its outcome, which is already
            // chosen by the time this runs.
        }
    }
}
