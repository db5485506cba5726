using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A refusal already given the backup it refused, because the type that catches it and the page that would ask the
/// reader for the backup hold the same file under different names; pairing them once keeps the two from asking one
/// question two ways.
/// </summary>
/// <remarks>
/// Exported values stay put -- new refusals add at the end -- because this enumeration's YAML cross-reference is a
/// committed artifact that must not be regenerated as part of an unrelated delivery.
/// </remarks>
[EditionFeature(Feature.Backup)]
public enum RestoreRefusal
{
    /// <summary>
    /// None is zero, so a default means no refusal. New refusals go after PracticeData.
    /// </summary>
    None = 0,
    Unreadable = 1,
    NewerVersion = 2,
    NotVerified = 3,

    /// <summary>The archive is practice records; this copy is live, so the choice is the shop's to make with the backup written first.</summary>
    PracticeData = 4
}
