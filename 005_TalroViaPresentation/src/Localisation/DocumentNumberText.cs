namespace TalroVia.Presentation.Localisation;

/// <summary>
/// How an INV- document number is laid into a translated sentence.
/// </summary>
/// <remarks>
/// A number is Latin and is read left to right. Placed inside Urdu or Arabic prose its letters and
/// digits can be reordered by the surrounding text. Wrapping the number in a left-to-right isolate
/// makes it one self contained unit in a sentence written right to left, and is a no-op in English.
/// </remarks>
public static class DocumentNumberText
{
    private const string LeftToRightIsolate = "\u2066";
    private const string PopDirectionalIsolate = "\u2069";

    public static string Isolate(string documentNumber)
    {
        ArgumentNullException.ThrowIfNull(documentNumber);

        // Each isolate opened here is closed by the pop that follows, so the direction set for the
        // number never runs into the rest of the sentence.
        return documentNumber.Length == 0
            ? documentNumber
            : $"{LeftToRightIsolate}{documentNumber}{PopDirectionalIsolate}";
    }
}
