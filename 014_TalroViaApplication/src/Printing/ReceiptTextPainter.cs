namespace TalroVia.Application.Printing;

/// <summary>Draws a line of receipt text as a bitmap at the given emphasis, alignment and column count.</summary>
public delegate MonochromeBitmap ReceiptTextPainter(string text, ReceiptEmphasis emphasis, ReceiptAlignment alignment, int columns);
