namespace TalroVia.Presentation.Status;

/// <summary>
/// One message for the status row's alert slot or a toast: its text, already in the interface
/// language, and how serious it is.
/// </summary>
public sealed record StatusAlert(string Text, StatusAlertSeverity Severity = StatusAlertSeverity.Info);
