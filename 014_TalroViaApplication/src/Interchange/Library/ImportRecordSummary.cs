using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// The shelf's view of one import's work: what it brought in, what it skipped,
/// and what it changed afterwards.
/// </summary>
[EditionFeature(Feature.ImportExportInterchange)]
public sealed record ImportRecordSummary(
    Guid Uid,
    string Number,
    ImportRecordKind Kind,
    ImportRecordState State,
    Guid MadeBy,
    string SourceLabel,
    Guid? SourceUid,
    int Added,
    int ToLibrary,
    int Skipped,
    int Failed,
    DateTimeOffset At,
    IReadOnlyList<ImportRecordAdjustment> Adjustments);

/// <summary>One library record re-pointed afterwards.</summary>
[EditionFeature(Feature.ImportExportInterchange)]
public sealed record ImportRecordAdjustment(Guid Uid, string Number);
