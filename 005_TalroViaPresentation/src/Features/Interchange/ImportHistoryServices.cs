using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>What the recorded imports tab needs from outside the screen.</summary>
/// <param name="ListRecords">A page of recorded runs (skip, take); null where the read can't run here.</param>
/// <param name="ReadFirst">A record's first page of added rows (record, take); null where the read can't run here.</param>
/// <param name="FirstNames">The names of the added products, in order, dropping uids the catalogue no longer knows.</param>
/// <param name="NameOf">The display name of the person who ran an import.</param>
/// <param name="ThisTerminalOriginates">Whether this computer may act on the records (it is the Master PC or works alone).</param>
/// <param name="Actions">What may be done with a record's products.</param>
[EditionFeature(Feature.InterchangeLibrary)]
public sealed record ImportHistoryServices(
    Func<int, int, CancellationToken, Task<ImportRecordsPage?>> ListRecords,
    Func<Guid, int, CancellationToken, Task<ImportRecordDetail?>> ReadFirst,
    Func<IReadOnlyList<Guid>, IReadOnlyList<string>> FirstNames,
    Func<Guid, string> NameOf,
    Func<bool> ThisTerminalOriginates,
    ImportRecordActions Actions);
