namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// Replayed and ReplayedDocumentUnavailable both mean nothing was written. Numeric order does not
/// follow declaration order, so match by name.
/// </summary>
public enum FinalisationOutcome
{
    /// <summary>
    /// The receipt and every row that followed from it were committed in one transaction.
    /// </summary>
    Committed = 1,

    /// <summary>
    /// The receipt was already recorded under the same receipt number, so the repeat was
    /// reported back from it and nothing was written.
    /// </summary>
    Replayed = 2,

    /// <summary>
    /// The receipt was already recorded under the same receipt number, but its stored form
    /// could not be read back, so there was nothing to report from. This is not a sale that
    /// failed and must not be reported as one: the station that acted holds a receipt the
    /// office has on record, and a retry is expected to recover the document.
    /// </summary>
    ReplayedDocumentUnavailable = 4,

    /// <summary>
    /// The receipt was refused and nothing was written; Reason names which condition failed
    /// or, for a held order's receipt, names that the held order is not open any more.
    /// </summary>
    Refused = 3,
}

/// <summary>
/// Only one price source is declared. A value outside it is not a known source.
/// </summary>
public enum PriceSource
{
    BaseSellingPrice = 1,
}
