using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One event kept <b>after</b> its item came back — the row under earlier warnings on the
/// switched-off card. It carries its own title, count, and ended text because those details
/// live on the <i>event</i>, not on whatever is in stock now. The ended text reads positive
/// when the event was fixed and neutral otherwise.
/// </summary>
[EditionFeature(Feature.LowStockAlerts)]
public sealed record AlertHistoryRowViewModel(
    string When, string Title, string Glyph, string SeverityWord,
    string HowMany, string SeenBy, string EndedText, bool IsFixed)
{
    /// <summary>
    /// Recomputed on each read from IsFixed, so the tone cannot drift from the flag: a fixed event
    /// reads Positive, any other ending Neutral.
    /// </summary>
    public StatusTone EndedTone => IsFixed ? StatusTone.Positive : StatusTone.Neutral;
}
