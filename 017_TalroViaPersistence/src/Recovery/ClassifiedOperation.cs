using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One row of operation_log that was still open when the previous process stopped, with
/// the verdict its attempt and outcome columns made on it.
/// </summary>
/// <param name="DocumentUid">
/// The document the operation created, when it created one.
/// </param>
public sealed record ClassifiedOperation(
    OperationKey Key,
    OperationVerdict Verdict,
    DateTimeOffset OpenedAtEffectiveUtc,
    Guid? DocumentUid,
    string BusinessNumber,
    bool AtomicityViolated,
    OplogEntityKind Kind);
