using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One "alert seen" — an earlier warning the user switched off — for the show-again card.
/// It carries the severity glyph and word, the warning/information flags, the story, when it
/// was seen, how many there were, what returned, and the "Show again" link.
/// </summary>
[EditionFeature(Feature.LowStockAlerts)]
public sealed record AlertSeenRowViewModel(
    string AlertId, Guid SubjectUid, DateOnly Occurrence,
    string Glyph,
    string SeverityWord, bool IsWarning, bool IsInformation,
    string Title, string Summary, string SeenAt, string WhenThereWere,
    string Returns, string ReturnsDetail, string ShowAgainName, bool CanShowAgain);
