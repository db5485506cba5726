namespace TalroVia.Core.Numbering;

/// <summary>
/// The identity of a numbering series: the document type it numbers and the scope it counts in.
/// The counter store keeps exactly one counter per key.
/// </summary>
public sealed record NumberingSeriesKey
{
    private NumberingSeriesKey(NumberedDocumentType documentType, NumberingSeriesScope scope)
    {
        DocumentType = documentType;
        Scope = scope;
    }

    /// <summary>The kind of document the series numbers.</summary>
    public NumberedDocumentType DocumentType { get; }

    /// <summary>The branch, and register where there is one, the series counts for.</summary>
    public NumberingSeriesScope Scope { get; }

    /// <summary>Builds the key of a series.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="documentType"/> is not a defined value.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="scope"/> is <see langword="null"/>.</exception>
    public static NumberingSeriesKey For(NumberedDocumentType documentType, NumberingSeriesScope scope)
    {
        if (!Enum.IsDefined(documentType))
        {
            throw new ArgumentOutOfRangeException(nameof(documentType), documentType, "A series numbers a document type this build defines.");
        }

        ArgumentNullException.ThrowIfNull(scope);
        return new NumberingSeriesKey(documentType, scope);
    }
}
