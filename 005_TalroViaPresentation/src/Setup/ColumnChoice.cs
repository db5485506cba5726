namespace TalroVia.Presentation.Setup;

/// <summary>One choice in a field's column picker: the file column's index (-1 for "not imported") and its heading.</summary>
public sealed record ColumnChoice(int Index, string Text);
