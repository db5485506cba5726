using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange;

/// <summary>
/// Administrator / Backoffice import of one data class from csv text already decoded by the
/// shell into the header line plus the cells: the set a merchant downloads from
/// <see cref="IDataTemplates"/> and fills in offline. The permission is the one named for the
/// class in <see cref="DataClasses"/>. It originates no operation, the way
/// <see cref="ExportTableOperation"/> originates none, and it is refused while the session is
/// locked.
///
/// Audited as one <see cref="AuditAction.DataImported"/> event on <see cref="AuditEntityType.Backup"/>
/// carrying the per class totals: one write per row would flood the log, and the per row
/// outcome is returned to the bearer, not written to the log.
/// <para><b>Two passes, and only the first decides.</b> Every row is parsed and validated
/// before any row is stored, and a row that will not validate stops the whole import.
/// A preview returns the same per row outcome without storing anything.</para>
/// <para><b>A duplicate is not an error.</b> A row whose match value already exists in its
/// class is counted, not stored, and the outcome says how many so the view can tell the
/// bearer. Re-importing the same file therefore succeeds without creating anything twice.</para>
/// </summary>
[EditionFeature(Feature.AdministratorOperation)]
public sealed class ImportDataOperation : GuardedOperation<ImportRequest, InterchangeOutcome>
{
    private readonly DataClass dataClass;
    private readonly IImportSink sink;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Wires the operation: the sink is composed over the per class operations
    /// and must therefore be given, the others carry this class's conventions.</summary>
    public ImportDataOperation(DataClass dataClass, IImportSink sink, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(audit);
        this.dataClass = dataClass;
        this.sink = sink;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => DataClasses.ImportPermissionOf(dataClass);

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    /// <inheritdoc />
    protected override async Task<InterchangeOutcome> ExecuteAsync(
        UserActor actor, ImportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Products are not imported here: that class has moved to its own import path,
        // so the outcome only tells the bearer where it went.
        if (dataClass == DataClass.Products)
        {
            return new InterchangeOutcome(InterchangeVerdict.Moved, 0, 0, 0);
        }

        IReadOnlyList<IReadOnlyList<string>> rows = Csv.Read(request.Text ?? string.Empty);
        if (rows.Count == 0)
        {
            return new InterchangeOutcome(InterchangeVerdict.RefusedEmpty, 0, 0, 0);
        }

        IReadOnlyList<string> columns = DataClasses.ColumnsOf(dataClass);
        int[] indexes = new int[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            // A header that names a column twice resolves to its first occurrence; a column absent
            // from the header stays -1 and reads as empty in every row.
            indexes[i] = IndexOf(rows[0], columns[i]);
        }

        int matchIndex = columns.ToList().IndexOf(DataClasses.MatchColumnOf(dataClass));
        // Column zero is the name every row must carry and the match column is what duplicates are
        // found by, so the file is refused when either heading is missing.
        if (indexes[0] < 0 || indexes[matchIndex] < 0)
        {
            return new InterchangeOutcome(InterchangeVerdict.RefusedHeader, 0, 0, 0);
        }

        // Pass one: every row, validated, before anything is stored.
        List<RowResult> results = new List<RowResult>(rows.Count - 1);
        List<(int Line, IReadOnlyList<string> Row)> valid = new();
        HashSet<string> seenMatches = new HashSet<string>(StringComparer.Ordinal);
        for (int lineIndex = 1; lineIndex < rows.Count; lineIndex++)
        {
            IReadOnlyList<string> cells = rows[lineIndex];
            string[] fields = new string[columns.Count];
            for (int c = 0; c < columns.Count; c++)
            {
                int index = indexes[c];
                // A short row, or a column the header lacks, yields an empty field rather than an
                // index error, so such a row fails on its name or in validation instead of
                // throwing.
                fields[c] = index >= 0 && index < cells.Count ? cells[index].Trim() : string.Empty;
            }

            string match = fields[matchIndex];
            // The name is checked before the sink sees the row, so an empty name always reports
            // this key and never a validation message.
            if (fields[0].Length == 0)
            {
                results.Add(new RowResult(lineIndex + 1, RowVerdict.Error, "import.error.no-name", match));
                continue;
            }

            string problem = sink.Validate(dataClass, fields);
            if (problem is { Length: > 0 })
            {
                results.Add(new RowResult(lineIndex + 1, RowVerdict.Error, problem, match));
                continue;
            }

            // An empty match value is never looked up or compared, so such a row counts as valid and is
            // created rather than treated as a duplicate. A match value repeated within the file
            // counts as a duplicate after its first row.
            if (match.Length > 0 && (sink.Exists(dataClass, match) || !seenMatches.Add(match)))
            {
                results.Add(new RowResult(lineIndex + 1, RowVerdict.Duplicate, string.Empty, match));
                continue;
            }

            results.Add(new RowResult(lineIndex + 1, RowVerdict.Valid, string.Empty, match));
            valid.Add((lineIndex + 1, fields));
        }

        // A preview reports valid rows in the first total; a real import reports created rows
        // there, so the two counts differ when creation fails.
        int errored = results.Count(result => result.Verdict == RowVerdict.Error);
        int duplicates = results.Count(result => result.Verdict == RowVerdict.Duplicate);

        if (request.PreviewOnly)
        {
            return new InterchangeOutcome(InterchangeVerdict.Done, valid.Count, duplicates, errored, Rows: results);
        }

        // Pass two: nothing stored unless every row validated.
        if (errored > 0)
        {
            // Duplicates and errors are still counted and returned here so the bearer can correct
            // the file, but the created count is zero because nothing was stored.
            return new InterchangeOutcome(
                InterchangeVerdict.RefusedRowsFailed, 0, duplicates, errored, Rows: results);
        }

        int created = 0;
        int failed = 0;
        List<RowResult> outcome = new List<RowResult>(results.Count);
        // Line numbers are unique because each comes from one csv line, so keying by them cannot
        // collide.
        Dictionary<int, RowResult> byLine = results.ToDictionary(result => result.LineNumber);
        foreach ((int line, IReadOnlyList<string> fields) in valid)
        {
            string problem = await sink
                .CreateAsync(actor, dataClass, fields, cancellationToken)
                .ConfigureAwait(false);
            // A creation that fails after validation does not stop the remaining rows: pass two
            // stores what it can, and such rows return as errors alongside the created ones.
            if (problem.Length == 0)
            {
                created++;
                continue;
            }

            RowResult failedRow = byLine[line];
            // The copy is written back, which matters if the row result is a value type: changing
            // the local alone would leave the dictionary entry unchanged.
            failedRow = failedRow with { Verdict = RowVerdict.Error, Problem = problem };
            byLine[line] = failedRow;
            failed++;
        }

        // The outcome keeps the original file order, with any creation failure replacing that
        // line's earlier verdict.
        outcome.AddRange(results.Select(result => byLine[result.LineNumber]));

        // One audit event, the class named in the summary; the per row outcome travels to
        // the bearer, not to the log.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.DataImported,
            EntityType = AuditEntityType.Backup,
            EntityUid = Guid.Empty,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"class={dataClass} created={created} skipped={duplicates} failed={failed}")),
        }, cancellationToken).ConfigureAwait(false);

        return new InterchangeOutcome(
            InterchangeVerdict.Done, created, duplicates, failed, Rows: outcome);
    }

    /// <summary>The first index a column name occupies, ignoring case and surrounding
    /// space, or -1 where it does not occur.</summary>
    private static int IndexOf(IReadOnlyList<string> header, string column)
    {
        for (int i = 0; i < header.Count; i++)
        {
            if (string.Equals(header[i].Trim(), column, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
}
