using TalroVia.Application.Backup;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of a backup run's history, already asked the questions the phone client needs
/// answering before it can draw a row.
/// </summary>
/// <param name="When">
/// Local time as text — the time is here too because two runs can land on the same day and the
/// row is what tells them apart.
/// </param>
/// <param name="Trigger">"Auto" or "Manual".</param>
/// <param name="Outcome">"Done" / "Failed".</param>
/// <param name="OutcomeTone">
/// Carried as a tone and not a brush: this project names no toolkit.
/// </param>
/// <param name="Size">
/// Already a string, so each door draws it as it is. Empty when no size could be worked out.
/// </param>
/// <param name="Detail">
/// Empty in the common case; otherwise a note worth showing beside the row.
/// </param>
/// <param name="IsUsable">Whether the run's artifact can be restored from.</param>
[EditionFeature(Feature.SelfServiceBackup)]
public readonly record struct BackupRowViewModel(
    string When,
    string Trigger,
    string Outcome,
    StatusTone OutcomeTone,
    string Size,
    string Detail,
    bool IsUsable)
{
    /// <summary>True when there is a note worth drawing. False for the common row.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>True when a size could be worked out.</summary>
    public bool HasSize => Size.Length > 0;
}
