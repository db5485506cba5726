using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Chip descriptor for the reports page active-filter bar. Each item
/// carries what it needs to remove itself.
/// </summary>
[EditionFeature(Feature.TenderLiveBalance)]
public sealed record ReportChipEntry(
    string Key,
    string Text,
    bool CanRemove,
    string RemoveName);
