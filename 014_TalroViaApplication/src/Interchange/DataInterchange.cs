using System.Collections.Concurrent;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;
using PermissionsCatalog = TalroVia.Application.Security.Permissions;

namespace TalroVia.Application.Interchange;

/// <summary>
/// The importable and exportable master-data classes, with the permission,
/// column vocabulary, match column, and required columns of each.
/// </summary>
[EditionFeature(Feature.Catalog)]
public static class DataClasses
{
    // Cached once. Enum.GetValues<T>() allocates a new array on every call.
    private static readonly DataClass[] AllClasses = Enum.GetValues<DataClass>();

    /// <summary>
    /// Every importable and exportable master-data class, in declaration
    /// order.
    /// </summary>
    public static IReadOnlyList<DataClass> All { get; } = AllClasses;

    /// <summary>The permission required to export the class. Throws for an undeclared enum value.</summary>
    public static PermissionKey ExportPermissionOf(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => Permissions.ProductExport,
        DataClass.Customers => Permissions.CustomerExport,
        DataClass.Suppliers => Permissions.SupplierExport,
        _ => throw Undeclared(dataClass),
    };

    /// <summary>The permission required to import the class. Throws for an undeclared enum value.</summary>
    public static PermissionKey ImportPermissionOf(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => Permissions.ProductImport,
        DataClass.Customers => Permissions.CustomerCreate,
        DataClass.Suppliers => Permissions.SupplierCreate,
        _ => throw Undeclared(dataClass),
    };

    /// <summary>
    /// The order of each column list is the header order of the exported file.
    /// </summary>
    private static readonly string[] ProductColumns =
        ["name", "unit", "price", "cost", "sku", "barcode"];

    private static readonly string[] CustomerColumns =
        ["name", "name_urdu", "phone", "email", "address", "city", "code"];

    private static readonly string[] SupplierColumns =
        ["name", "name_urdu", "company", "contact", "phone", "email", "address", "city", "ntn", "strn"];

    /// <summary>
    /// The column vocabulary of the class's file.
    /// Throws for an undeclared enum value.
    /// </summary>
    public static IReadOnlyList<string> ColumnsOf(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => ProductColumns,
        DataClass.Customers => CustomerColumns,
        DataClass.Suppliers => SupplierColumns,
        _ => throw Undeclared(dataClass),
    };

    /// <summary>
    /// The column that decides whether an incoming row already exists. A
    /// product or supplier matches on <c>name</c>; a customer matches on
    /// <c>phone</c>. Throws for an undeclared enum value.
    /// </summary>
    public static string MatchColumnOf(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => "name",
        DataClass.Customers => "phone",
        DataClass.Suppliers => "name",
        _ => throw Undeclared(dataClass),
    };

    /// <summary>
    /// The columns the file must carry: a product's name and price, a
    /// customer's name and phone, and a supplier's name. Throws for an
    /// undeclared enum value.
    /// </summary>
    public static IReadOnlyList<string> RequiredColumnsOf(DataClass dataClass) => dataClass switch
    {
        DataClass.Products => ["name", "price"],
        DataClass.Customers => ["name", "phone"],
        DataClass.Suppliers => ["name"],
        _ => throw Undeclared(dataClass),
    };

    /// <summary>
    /// The message carries the numeric value because an undeclared member has no name to print.
    /// </summary>
    private static ArgumentOutOfRangeException Undeclared(DataClass dataClass) =>
        new(nameof(dataClass), dataClass,
            FormattableString.Invariant($"DataClass {(int)dataClass} is not a declared member."));
}

/// <summary>
/// Whether one logical interchange row was created, refused before any write,
/// or failed a write after the batch already began.
/// </summary>
[EditionFeature(Feature.Catalog)]
public readonly record struct RowResult(int LineNumber, RowVerdict Verdict, string? Problem, string? Subject)
{
    /// <summary>
    /// The explicit init properties make the positional values settable with a with-expression
    /// while keeping the same names.
    /// </summary>
    public int LineNumber { get; init; } = LineNumber;
    public RowVerdict Verdict { get; init; } = Verdict;
    public string? Problem { get; init; } = Problem;
    public string? Subject { get; init; } = Subject;
}

/// <summary>How one import or export attempt ended, plus its row counts.</summary>
[EditionFeature(Feature.Catalog)]
public readonly record struct InterchangeOutcome(
    InterchangeVerdict Verdict,
    int Created = 0,
    int Skipped = 0,
    int Failed = 0,
    string Path = "",
    IReadOnlyList<RowResult>? Rows = null)
{
    public InterchangeVerdict Verdict { get; init; } = Verdict;
    public int Created { get; init; } = Created;
    public int Skipped { get; init; } = Skipped;
    public int Failed { get; init; } = Failed;

    /// <summary>Present for a successful, committed export and otherwise empty.</summary>
    public string Path { get; init; } = Path;

    /// <summary>Per-row result, populated only for a committed import.</summary>
    public IReadOnlyList<RowResult> Rows { get; init; } = Rows ?? [];
}

/// <summary>The input for one export attempt.</summary>
[EditionFeature(Feature.Catalog)]
public readonly record struct ExportRequest(string Folder, bool TemplateOnly = false, DateTimeOffset At = default)
{
    public string Folder { get; init; } = Folder;
    public bool TemplateOnly { get; init; } = TemplateOnly;
    public DateTimeOffset At { get; init; } = At;
}

/// <summary>The input for one import attempt.</summary>
[EditionFeature(Feature.Catalog)]
public readonly record struct ImportRequest(string Text, bool PreviewOnly = false)
{
    public string Text { get; init; } = Text;
    public bool PreviewOnly { get; init; } = PreviewOnly;
}

/// <summary>
/// Writes one data class to a CSV file through an injected path and async
/// writer, and records the export in the audit trail once the write succeeds.
/// </summary>
[EditionFeature(Feature.Catalog)]
public sealed class ExportDataOperation : GuardedOperation<ExportRequest, InterchangeOutcome>
{
    private readonly DataClass dataClass;
    private readonly IExportSource source;
    private readonly Func<string, string, Task> write;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public ExportDataOperation(
        DataClass dataClass,
        IExportSource source,
        Func<string, string, Task> write,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(audit);

        this.dataClass = dataClass;
        this.source = source;
        this.write = write;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// The permission is resolved per class on each access, so an undeclared DataClass value throws
    /// here instead of being refused.
    /// </summary>
    protected override PermissionKey RequiredPermission => DataClasses.ExportPermissionOf(dataClass);
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    protected override async Task<InterchangeOutcome> ExecuteAsync(
        UserActor actor, ExportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var columns = DataClasses.ColumnsOf(dataClass);

        var buffer = new System.Text.StringBuilder();

        // UTF-8 BOM first, so Excel opens non-Latin text in the export correctly.
        buffer.Append('\uFEFF');
        // The header is always the full column vocabulary of the class, even for a template with
        // no rows.
        buffer.Append(Csv.Row([.. columns])).Append("\r\n");

        // A template export is only ever a header row to fill in, never a
        // live query.
        IReadOnlyList<IReadOnlyList<string>> rows =
            request.TemplateOnly ? [] : source.Read(dataClass);

        foreach (var cells in rows)
        {
            // Each row's cells are written as given; the source is expected to return them in the
            // same order and count as the header columns.
            buffer.Append(Csv.Row([.. cells])).Append("\r\n");
        }

        // The path is computed only after the buffer is fully built, so a failing source read
        // throws before any file is touched.
        var path = PathFor(dataClass, request);

        // Directory, I/O and access failures become a RefusedFile outcome rather than an
        // exception; any other exception from the writer propagates. No audit entry is written for
        // a refused file.
        try { await write(path, buffer.ToString()).ConfigureAwait(false); }
        catch (DirectoryNotFoundException)
        {
            return new InterchangeOutcome(InterchangeVerdict.RefusedFile);
        }
        catch (IOException)
        {
            return new InterchangeOutcome(InterchangeVerdict.RefusedFile);
        }
        catch (UnauthorizedAccessException)
        {
            return new InterchangeOutcome(InterchangeVerdict.RefusedFile);
        }

        // The audit entry follows the write, so only an export whose file was written is recorded.
        // EntityUid is empty because an export names a data class, not a single entity.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.DataExported,
            EntityType = AuditEntityType.Backup,
            EntityUid = Guid.Empty,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"class={dataClass} rows={rows.Count} template={request.TemplateOnly}")),
        }, cancellationToken).ConfigureAwait(false);

        // Created carries the data-row count, not counting the header. A template export therefore
        // reports zero.
        return new InterchangeOutcome(InterchangeVerdict.Done, Created: rows.Count, Path: path);
    }

    /// <summary>
    /// The export file name: the lowercased class name, plus a <c>-template</c>
    /// suffix that keeps a template export from overwriting a real one.
    /// </summary>
    public static string PathFor(DataClass dataClass, ExportRequest request)
    {
        // The stem follows the enum member name, so renaming a DataClass member renames its export
        // files, for example Products gives talrovia-products-….
        var stem = dataClass.ToString().ToLowerInvariant();
        var name = request.TemplateOnly
            ? FormattableString.Invariant($"talrovia-{stem}-template.csv")
            : FormattableString.Invariant($"talrovia-{stem}-{request.At.UtcDateTime:yyyyMMdd-HHmmss}.csv");
        // A null Folder yields the bare file name, relative to the process's working directory.
        return Path.Combine(request.Folder ?? string.Empty, name);
    }
}
