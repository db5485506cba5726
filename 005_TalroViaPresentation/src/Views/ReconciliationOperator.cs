namespace TalroVia.Presentation.Views;

/// <summary>
/// The operator a reconciliation equation is drawn with between its parts -- known, never free text. <c>None</c> marks
/// the closing sum, which sits apart rather than reading as another step of the same statement.
/// </summary>
public enum ReconciliationOperator { None, Plus, Minus, Equals }
