using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// One line of the import history, display-ready. A record with value equality.
/// </summary>
[EditionFeature(Feature.InterchangeLibrary)]
public sealed record ImportHistoryRow(
    Guid Uid,
    string Number,
    string WhenWho,
    string File,
    string Kind,
    string Added,
    string Library,
    string Skipped,
    string Adjustment,
    bool Stopped,
    string StoppedText,
    ImportRecordSummary Summary);
