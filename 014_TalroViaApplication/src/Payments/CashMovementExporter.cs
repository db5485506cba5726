using System.Globalization;
using System.Text;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Formatting;
using TalroVia.Core.Interchange;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// Writes a filtered slice of the cash trail as a T241 report CSV: manager-only in its branch-wide
/// form, the signed-in register's own movements under the older card's cash.view.
/// </summary>
/// <remarks>
/// The column set is deliberately narrower than a business report: the trail carries who counted
/// and in which session, never customer contact details, so nothing needs redacting and nothing
/// can be withheld for lack of a permission a manager already holds.
/// </remarks>
public sealed class ExportCashMovementsOperation : GuardedOperation<CashMovementExportRequest, CashMovementExport>
{
    private readonly CashMovementExporter exporter;

    public ExportCashMovementsOperation(
        ICashMovementStore movements, Func<string, string, Task> write, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid) =>
        exporter = new CashMovementExporter(movements, write, audit, branchUid, registerUid);

    public static IReadOnlyList<string> Columns => CashMovementExporter.Columns;

    /// <summary>A neutral, dated file name (the date and the period agree).</summary>
    public static string FileNameFor(DateOnly first, DateOnly last) =>
        first == last
            ? FormattableString.Invariant($"talrovia-cash-{first:yyyyMMdd}.csv")
            : FormattableString.Invariant($"talrovia-cash-{first:yyyyMMdd}-{last:yyyyMMdd}.csv");

    protected override Security.PermissionKey RequiredPermission => Permissions.CashView;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    protected override Task<CashMovementExport> ExecuteAsync(UserActor actor, CashMovementExportRequest request, CancellationToken cancellationToken)
    {
        // Same pinning as the view operation: under cash.view the export only ever covers the
        // signed-in till, whatever till the request named.
        var scoped = request with { Filter = request.Filter with { RegisterUid = OwnRegisterUid } };
        return exporter.WriteAsync(actor, scoped, cancellationToken);
    }
}

/// <summary>Export every returned till's movements: register.view_others.</summary>
public sealed class ExportOtherTillMovementsOperation : GuardedOperation<CashMovementExportRequest, CashMovementExport>
{
    private readonly CashMovementExporter exporter;

    public ExportOtherTillMovementsOperation(
        ICashMovementStore movements, Func<string, string, Task> write, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid) =>
        exporter = new CashMovementExporter(movements, write, audit, branchUid, registerUid);

    protected override Security.PermissionKey RequiredPermission => Permissions.RegisterViewOthers;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.CashMovement;

    /// <summary>
    /// Unlike the cash.view export, the filter is kept as given, so a null RegisterUid exports
    /// every till in the branch.
    /// </summary>
    protected override Task<CashMovementExport> ExecuteAsync(UserActor actor, CashMovementExportRequest request, CancellationToken cancellationToken) =>
        exporter.WriteAsync(actor, request, cancellationToken);
}

/// <summary>The shared writer behind both cash-movement exports.</summary>
internal sealed class CashMovementExporter
{
    private readonly ICashMovementStore movements;
    private readonly Func<string, string, Task> write;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;

    internal CashMovementExporter(
        ICashMovementStore movements, Func<string, string, Task> write, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
    {
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(audit);
        this.movements = movements;
        this.write = write;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    internal static IReadOnlyList<string> Columns { get; } =
        ["occurred_at", "direction", "amount", "reason", "note", "session", "register", "user"];

    internal async Task<CashMovementExport> WriteAsync(UserActor actor, CashMovementExportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The export reads every match with no paging, so Filter.Limit is passed to the store as
        // given and the row count is whatever Matching returns.
        var found = movements.Matching(request.Filter);
        var body = new StringBuilder();
        // The leading byte order mark lets spreadsheet tools read the file as UTF-8; the header
        // always goes out, so an empty match still yields a one-line file with zero rows.
        body.Append('\uFEFF').Append(Csv.Row([.. Columns])).Append("\r\n");
        foreach (var movement in found)
        {
            body.Append(Csv.Row([
                movement.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture),
                movement.Direction.ToString(),
                ValueFormat.Machine(movement.Amount),
                movement.Reason,
                movement.Note,
                movement.SessionUid.ToString("N"),
                movement.RegisterUid.ToString("N"),
                movement.UserUid.ToString("N"),
            ])).Append("\r\n");
        }

        // A write that fails leaves nothing behind to spread: the file did not exist and nothing
        // was read or shared, so the audit below must not claim otherwise.
        try
        {
            // The whole body is built in memory before this call, so a failed read leaves no
            // partial file behind from this method.
            await write(request.Path, body.ToString()).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Refused results carry zero rows and an empty path and skip the audit entry, because
            // no file exists to account for.
            return new CashMovementExport(0, string.Empty, Refused: true);
        }
        catch (UnauthorizedAccessException)
        {
            return new CashMovementExport(0, string.Empty, Refused: true);
        }

        // Only the filter and the row count are summarised — never the rows themselves
        // (a cash movement's note and a customer's id may be sensitive).
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.DataExported,
            EntityType = AuditEntityType.CashMovement,
            EntityUid = Guid.Empty,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            AfterValue = AuditValue.FromText(Describe(request.Filter, found.Count)),
        }, cancellationToken).ConfigureAwait(false);

        // Reached only after both the write and the audit succeed; an audit failure propagates
        // after the file already exists.
        return new CashMovementExport(found.Count, request.Path, Refused: false);
    }

    /// <summary>The dimensions a manager named, never the rows.</summary>
    private static string Describe(CashMovementFilter filter, int rows) =>
        FormattableString.Invariant($"cash_movements rows={rows} register={Uid(filter.RegisterUid)} from={Instant(filter.FromUtc)} to={Instant(filter.ToUtcExclusive)}");

    /// <summary>
    /// A missing dimension prints as "-" so the audit text always keeps the same key=value shape,
    /// e.g. "register=- from=- to=-" for a whole-history export.
    /// </summary>
    private static string Uid(Guid? uid) => uid is { } value ? value.ToString("N") : "-";

    private static string Instant(DateTimeOffset? instant) => instant is { } value ? value.ToString("O", CultureInfo.InvariantCulture) : "-";
}

/// <summary>What a cash-movement export names to write.</summary>
public readonly record struct CashMovementExportRequest(CashMovementFilter Filter, string Path);

/// <summary>What write produced.</summary>
public readonly record struct CashMovementExport(int Written, string Path, bool Refused);
