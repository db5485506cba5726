namespace TalroVia.Core.Metrics;

/// <summary>
/// Why a consistency check found the stored figures breaking one of the book's invariants; the
/// number is the shared code that an area's own verdict carries for the same disagreement.
/// </summary>
public enum InvariantViolationReason
{
    /// <summary>The money booked for a document does not agree with the document's own totals.</summary>
    BookedMoneyDisagrees = 1,
}
