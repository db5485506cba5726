namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The rows of a prepared sale and the child ids the client drew for them.
///
/// The child ids travel back with the prepared draft so a queued finalisation replays
/// with the same ids — a replay, or a queue resent after a lost acknowledgement, must not
/// mint rows a second time. <see cref="LineUids"/> follows line order.
/// </summary>
public sealed record SaleDocumentBuild(IReadOnlyList<FinalisationRow> Rows, IReadOnlyList<Guid> LineUids);
