/*
 * Reasons a backup restore is refused, with None as zero for no refusal.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Backups)]
public enum RestoreRefusal
{
    None = 0,
    Unreadable = 1,
    NewerVersion = 2,
    NotVerified = 3,
    PracticeData = 4,
}
