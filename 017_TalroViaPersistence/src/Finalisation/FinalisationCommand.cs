using TalroVia.Core.Idempotency;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// One atomic finalisation request: every row the document, its lines, its movements and
/// its journal postings need, plus the operation key and the sequence to draw.
///
/// The command carries ids that have already been drawn: <see cref="DocumentUid"/> is
/// the document's own id, and the builder draws a child id for every line and every other row
/// before calling in.
/// </summary>
public sealed record FinalisationCommand(
    Core.Idempotency.OperationKey Key,
    NumberingSeries Series,
    DateTimeOffset EffectiveTime,
    BusinessDayCalendar Calendar,
    Guid DocumentUid,
    // Builds the rows once the number is known: the document's own number goes on its own
    // adjustment row, which cannot be written before it exists.
    Func<DatastoreConnection, long, string, IReadOnlyList<FinalisationRow>> BuildRows
);

/// One prepared write: the SQL to run and how to bind it.
public sealed record FinalisationRow(string Sql, Action<SQLitePCL.sqlite3_stmt> Bind);
