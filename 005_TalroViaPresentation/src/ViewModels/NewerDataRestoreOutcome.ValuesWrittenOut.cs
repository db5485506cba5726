/*
 * Outcomes of restoring newer data: staged, not checked, newer version, failed.
 */
namespace TalroVia.Presentation.ViewModels;

public enum NewerDataRestoreOutcome
{
    Staged = 1,
    NotChecked = 2,
    NewerVersion = 3,
    Failed = 4,
}
