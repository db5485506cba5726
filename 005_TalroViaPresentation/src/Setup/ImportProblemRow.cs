namespace TalroVia.Presentation.Setup;

/// <summary>A file row the check refused: its line number, what is wrong, how to fix it, and the row's subject.</summary>
public sealed record ImportProblemRow(string Number, string Wrong, string Fix, string Subject);
