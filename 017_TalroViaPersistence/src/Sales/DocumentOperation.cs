using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// One document operation: the caller-supplied key and the open operation it completes, if any.
/// </summary>
public readonly record struct DocumentOperation(OperationKey Key, OpenOperation Completes);
