using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>A printer a reprint is sent to: its spooler and the roll width the copy is composed for.</summary>
public sealed record ReprintPrinter(IReceiptSpooler Spooler, PaperWidth Width);
