namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Four refusals that share a dialog's wording assemble it from two of these in one switch, where a ninth refusal is one
/// switch arm instead of one more condition list that every caller has to remember -- the split between blocked and
/// unrepresentable is read there, where all four read it.
/// </remarks>
public enum RecordExportKind { Done = 1, Cancelled = 2, Unrepresentable = 3, Refused = 4, FileFailed = 5 }
