/*
 * Severities are Info 0, the default, then Warning 1 and Danger 2.
 */
namespace TalroVia.Presentation.Status;

public enum StatusAlertSeverity
{
    Info = 0,

    Warning,

    Danger
}
