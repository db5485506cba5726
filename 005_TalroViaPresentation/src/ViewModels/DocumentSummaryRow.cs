namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of a document's summary block above its total (subtotal, discount, tax, charges…): its label and
/// its figure, already formatted.
/// </summary>
/// <param name="Label">The line's words.</param>
/// <param name="Value">The figure, formatted.</param>
/// <param name="Primary">Whether the line carries the document's main figure (a return's refund).</param>
/// <param name="Emphasised">Whether the figure is drawn to stand out (a discount actually given).</param>
public sealed record DocumentSummaryRow(string Label, string Value, bool Primary = false, bool Emphasised = false);
