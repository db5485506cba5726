using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// A reprint copy taken without printing (for the PDF invoice or a share): the verdict, and on
/// <see cref="ReprintVerdict.Reprinted"/> the document with the marker its copy carries.
/// </summary>
public readonly record struct ReprintCopy(ReprintVerdict Verdict, FinalisedDocumentReceipt? Document, ReceiptMarker? Marker, int CopyNumber);
