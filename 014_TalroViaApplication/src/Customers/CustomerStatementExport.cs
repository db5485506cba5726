using System.Collections.Immutable;
using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// One printed or PDF customer statement, with every figure already formatted into
/// text so that the page only has to place it.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed record StatementDocument
{
    /// <summary>Which customer the file is for.</summary>
    public required Guid CustomerUid { get; init; }

    /// <summary>The customer's band, or <see langword="null"/> when it has none.</summary>
    public string? Band { get; init; }

    /// <summary>The title printed at the top.</summary>
    public required string Title { get; init; }

    /// <summary>The period the rows and the figures cover.</summary>
    public required string Period { get; init; }

    /// <summary>When the statement was rendered.</summary>
    public required string Printed { get; init; }

    /// <summary>The shop name.</summary>
    public required string ShopName { get; init; }

    /// <summary>The shop's detail lines, one per line.</summary>
    public IReadOnlyList<string> ShopDetails { get; init; } = [];

    /// <summary>The shop logo, when it is set.</summary>
    public InvoiceLogo? Logo { get; init; }

    /// <summary>The caption above the customer block.</summary>
    public required string CustomerHeading { get; init; }

    /// <summary>The customer's full name.</summary>
    public required string CustomerName { get; init; }

    /// <summary>The customer's contact lines.</summary>
    public IReadOnlyList<string> CustomerDetails { get; init; } = [];

    /// <summary>The balance figures.</summary>
    public IReadOnlyList<InvoiceField> Figures { get; init; } = [];

    /// <summary>The sentence <see cref="Figures"/> are about, for a screen reader.</summary>
    public required string Sentence { get; init; }

    /// <summary>The columns the rows' cells line up under.</summary>
    public required StatementColumns Columns { get; init; }

    /// <summary>The rows in running order.</summary>
    public IReadOnlyList<StatementRow> Rows { get; init; } = [];

    /// <summary>The notices printed with the statement, one line each.</summary>
    public IReadOnlyList<string> Notices { get; init; } = [];

    /// <summary>The line at the foot, empty when there is none.</summary>
    public string Footer { get; init; } = "";

    /// <summary>The reference, empty by default.</summary>
    public string Reference { get; init; } = "";

    /// <summary>The page caption, empty by default.</summary>
    public string PageCaption { get; init; } = "";

    /// <summary>The file-name stem.</summary>
    public required string FileStem { get; init; }
}

/// <summary>
/// What a printed or PDF statement is asking for: the customer, the kind of statement,
/// the period, and the number of lines the file carries.
/// </summary>
[EditionFeature(Feature.Customers)]
public readonly record struct StatementExportRequest(
    Guid CustomerUid,
    StatementExportKind Kind,
    DateOnly From,
    DateOnly To,
    int Lines);

/// <summary>
/// Records in the audit trail that a customer statement has been exported.
/// </summary>
/// <remarks>
/// The audited value is a fixed shape of the kind, the number of lines and the period's
/// two dates, and holds no customer text.
/// </remarks>
[EditionFeature(Feature.Customers)]
public sealed class RecordStatementExportOperation(
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid)
    : GuardedOperation<StatementExportRequest, bool>(audit, branchUid, registerUid)
{
    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    /// <inheritdoc />
    protected override async Task<bool> ExecuteAsync(
        UserActor actor,
        StatementExportRequest request,
        CancellationToken cancellationToken)
    {
        // The actor is checked before anything is written, so a null actor throws instead of
        // leaving an entry with no one behind it.
        ArgumentNullException.ThrowIfNull(actor);
        // Only the customer id and a fixed-shape text reach the trail: the kind, the line count
        // and the two dates, never a name, band or contact line, so the entry can be read without
        // exposing customer details.
        await AuditAsync(
            actor,
            AuditAction.DataExported,
            AuditEntityType.Customer,
            request.CustomerUid,
            AuditValue.Absent,
            AuditValue.FromText(
                string.Create(CultureInfo.InvariantCulture, $"customer_statement {request.Kind} lines={request.Lines} from={request.From:O} to={request.To:O}")),
            cancellationToken).ConfigureAwait(false);
        // The result is always true once the audit write has completed; a failing write throws
        // instead of returning false.
        return true;
    }
}
