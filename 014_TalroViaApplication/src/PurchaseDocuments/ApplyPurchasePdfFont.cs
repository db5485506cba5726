/*
 * Holds a generated purchase PDF with its page count, file stem and any text entries flagged as
 * unsupported.
 */
using System.Collections.Generic;

namespace TalroVia.Application.PurchaseDocuments;

public sealed record PurchasePdfUnsupported(string Text, string Characters);

public sealed record PurchasePdfResult(
    byte[] Pdf,
    int Pages,
    string FileStem,
    IReadOnlyList<PurchasePdfUnsupported> Unsupported)
{
    /// <summary>
    /// True only when nothing is flagged unsupported and the PDF holds at least one byte.
    /// </summary>
    public bool IsRendered => Unsupported.Count == 0 && Pdf.Length > 0;
}
