using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>
/// Reads the operations back out of the audit log. The log is the record: an imported file is
/// not copied anywhere, and keeping it here as well would be keeping a second copy of the
/// person's data. What was done to which class, how many rows, and who did it was already
/// being kept, because Imported/Exported is a write action and every write carries its
/// actor; this reports it.
/// </summary>
[EditionFeature(Feature.Interchange)]
public sealed class InterchangeHistory
{
    private readonly IInterchangeHistorySource source;

    public InterchangeHistory(IInterchangeHistorySource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
    }

    public IReadOnlyList<InterchangeHistoryEntry> Recent(UserActor actor, int limit)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A limit of zero or below is a caller error and throws, instead of returning an empty
        // list.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        // Without AuditView the result is empty rather than an exception, and the source is never
        // read.
        if (!actor.Permissions.Has(Permissions.AuditView))
        {
            return Array.Empty<InterchangeHistoryEntry>();
        }
        // The source decides ordering and which rows it returns; this class adds only the
        // permission gate.
        return source.Read(limit);
    }
}
