using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>The result of one table export: the verdict, the rows written and the number of
/// characters the chosen format could not represent.</summary>
[EditionFeature(Feature.AdministratorOperation)]
public readonly record struct TableExportOutcome(
    TableExportVerdict Verdict,
    int Rows = 0,
    int UnrepresentableCharacters = 0);

/// <summary>The rows a screen arranged, the format wanted for them, the callback that
/// persists the bytes (and may decline to), and whether a lossy rendering is accepted.
/// One renderer per <see cref="TableExportFormat"/> serves the bar regardless of which
/// screen the grid came from.</summary>
[EditionFeature(Feature.AdministratorOperation)]
public sealed record TableExportRequest(
    TableExport Table,
    TableExportFormat Format,
    Func<byte[], CancellationToken, Task<bool>> Save,
    bool AcceptUnrepresentable = false);

/// <summary>
/// Administrator / Backoffice export of a grid's rows, in the layout its screen had when the
/// command was promoted: the one operation behind the export bar on every list.
/// <para>The permission is the grid's own, given at composition; nothing originates, and
/// the export is refused while the session is locked.</para>
/// <para>Rendering is one <see cref="ITableExportRenderer"/> per format, selected by which one
/// answers, so a host that produced only some of the formats fails at composition rather than
/// greying the button at the moment it is pressed.</para>
/// </summary>
[EditionFeature(Feature.AdministratorOperation)]
public sealed class ExportTableOperation
    : GuardedOperation<TableExportRequest, TableExportOutcome>
{
    private readonly PermissionKey permission;
    private readonly Dictionary<TableExportFormat, ITableExportRenderer> renderers;

    /// <summary>Wires the operation to one grid's permission and to the renderers the
    /// composition supplies.</summary>
    public ExportTableOperation(
        PermissionKey permission,
        IEnumerable<ITableExportRenderer> renderers,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(renderers);
        this.permission = permission;
        // Two renderers answering for one format make this throw, so each format has exactly one
        // renderer.
        this.renderers = renderers.ToDictionary(renderer => renderer.Format);
        // Every enum value must have a renderer; adding a format without composing one makes
        // construction throw instead of failing on the first export in that format.
        foreach (TableExportFormat format in Enum.GetValues<TableExportFormat>())
        {
            if (!this.renderers.ContainsKey(format))
            {
                throw new ArgumentException(
                    FormattableString.Invariant($"No renderer is composed for {format}; the export bar offers every format."),
                    nameof(renderers));
            }
        }
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => permission;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <inheritdoc />
    protected override async Task<TableExportOutcome> ExecuteAsync(
        UserActor actor, TableExportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The constructor guarantees an entry for every defined format, so this lookup can only
        // fail for a value outside the enum.
        TableExportRendering rendering = renderers[request.Format].Render(request.Table);

        // A lossy file is not an invalid one: the merchant is asked to accept it. Asked before
        // the file is chosen, because a refusal must not first open a save dialog the
        // merchant then has to cancel.
        if (rendering.UnrepresentableCharacters > 0 && !request.AcceptUnrepresentable)
        {
            return new TableExportOutcome(
                TableExportVerdict.Unrepresentable,
                Rows: 0,
                rendering.UnrepresentableCharacters);
        }

        bool written;
        try
        {
            // The save callback runs only after any lossy rendering has been accepted; a save that
            // returns false is the merchant's cancellation rather than a failure.
            written = await request.Save(rendering.Bytes, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // File system and access failures become a verdict rather than an exception; any other
            // exception from the callback still propagates to the caller.
            return new TableExportOutcome(TableExportVerdict.RefusedFile, Rows: 0, UnrepresentableCharacters: 0);
        }
        catch (UnauthorizedAccessException)
        {
            return new TableExportOutcome(TableExportVerdict.RefusedFile, Rows: 0, UnrepresentableCharacters: 0);
        }

        if (!written)
        {
            return new TableExportOutcome(TableExportVerdict.Cancelled, Rows: 0, UnrepresentableCharacters: 0);
        }

        // Rows counts the table as given, not bytes written; it is read only after a successful
        // save so refusals and cancellations always report zero.
        int rows = request.Table.Rows.Count;

        // Who, what, how many — and under what. The title, the filter summary and the
        // permission are what turn "someone exported Payments" into the question an owner
        // actually asks: which payments.
        await AuditAsync(
            actor,
            AuditAction.DataExported,
            AuditEntityType.Report,
            entityUid: null,
            before: AuditValue.Absent,
            after: AuditValue.FromText(FormattableString.Invariant(
                $"table format={request.Format} rows={rows} unrepresentable={rendering.UnrepresentableCharacters} permission={permission.Name}\ntitle={request.Table.Title}\nfilters={request.Table.FilterSummary}")),
            cancellationToken).ConfigureAwait(false);

        return new TableExportOutcome(
            TableExportVerdict.Done,
            rows,
            rendering.UnrepresentableCharacters);
    }
}
