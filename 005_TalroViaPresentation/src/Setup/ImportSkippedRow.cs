namespace TalroVia.Presentation.Setup;

/// <summary>A file row the import will skip: its line number, its subject and why.</summary>
public sealed record ImportSkippedRow(string Number, string Subject, string Reason);
