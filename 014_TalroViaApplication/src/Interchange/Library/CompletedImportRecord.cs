using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Whether one folder import's completion entry committed, the verdict on its
/// opening stock, and the import record's summary afterwards.
/// </summary>
[EditionFeature(Feature.BusinessFunctions)]
public sealed record CompletedImportRecord(
    bool Completed,
    AdjustmentVerdict StockVerdict,
    ImportRecordSummary Record);
