namespace TalroVia.Presentation.Views;

/// <summary>
/// One cell of a <see cref="PinBox"/>: filled once a digit stands in it, and the caret cell where the next digit goes.
/// </summary>
public sealed record PinCell(bool IsFilled, bool IsCaret);
