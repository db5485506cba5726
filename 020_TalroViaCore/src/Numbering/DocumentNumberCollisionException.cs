namespace TalroVia.Core.Numbering;

/// <summary>
/// Thrown when a proposed document number already exists in its branch-register pair — the "alloc_id uniqueness
/// violation or explicit number collision" failure that has a named handling. It is a
/// CRITICAL incident, never retried: resolution is a fully-audited reassignment.
/// </summary>
public sealed class DocumentNumberCollisionException : Exception
{
    public DocumentNumberCollisionException(
        NumberingSeriesKey seriesKey,
        string documentNumber,
        Guid? existingDocumentUid = null,
        Exception? innerException = null)
        : base(BuildMessage(seriesKey, documentNumber), innerException)
    {
        SeriesKey = seriesKey;
        DocumentNumber = documentNumber;
        ExistingDocumentUid = existingDocumentUid;
    }

    /// <summary>The series the proposal was minted from.</summary>
    public NumberingSeriesKey SeriesKey { get; }

    /// <summary>The number that collided.</summary>
    public string DocumentNumber { get; }

    /// <summary>The UID of the document already holding the number, if the caller could tell.</summary>
    public Guid? ExistingDocumentUid { get; }

    private static string BuildMessage(NumberingSeriesKey seriesKey, string documentNumber)
    {
        // Checked here because the base constructor call runs this method before the constructor
        // body.
        ArgumentNullException.ThrowIfNull(seriesKey);
        ArgumentNullException.ThrowIfNull(documentNumber);

        // The message names the series and the branch and register, but not the existing
        // document's UID, which is held on its own property.
        return FormattableString.Invariant(
            $"Document number '{documentNumber}' is already in use in series {seriesKey.DocumentType} for branch '{seriesKey.Scope.BranchCode}' register '{seriesKey.Scope.RegisterCode}'. A number collision is a critical integrity incident, resolved by reassignment with a full audit trail, and is never retried (SYN-CFL-008, X-INT-07).");
    }
}
