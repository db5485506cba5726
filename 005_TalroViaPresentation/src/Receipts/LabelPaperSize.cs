namespace TalroVia.Presentation.Receipts;

/// <summary>One paper a label run would print on: its pack code (empty without a stock) and its label's outside size.</summary>
public sealed record LabelPaperSize(string Code, int WidthMicrometres, int HeightMicrometres);
