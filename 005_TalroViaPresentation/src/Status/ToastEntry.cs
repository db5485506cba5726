namespace TalroVia.Presentation.Status;

/// <summary>One toast stack row.</summary>
public readonly record struct ToastEntry(
    long Id,
    string Text,
    StatusAlertSeverity Severity,
    string? FolderPath = null,
    string LinkText = "")
{
    /// <summary>True when the toast carries a link to a folder.</summary>
    public bool HasLink => FolderPath is not null;

    /// <summary>
    /// Exactly one of these three flags is true for each defined severity, so a view can bind one
    /// style per flag.
    /// </summary>
    public bool IsInfo => Severity == StatusAlertSeverity.Info;
    public bool IsWarning => Severity == StatusAlertSeverity.Warning;
    public bool IsDanger => Severity == StatusAlertSeverity.Danger;
}
