using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Opens a library record for an import, together with its catalogue changes.</summary>
[EditionFeature(Feature.ImportExportInterchange)]
public sealed record BeginImportRecord(
    Guid ActorUid,
    ImportRecordKind Kind,
    string SourceLabel,
    CatalogueUpsert Catalogue,
    Guid? ClientKey = null);

/// <summary>The opened library record and the outcome of its catalogue changes.</summary>
[EditionFeature(Feature.ImportExportInterchange)]
public sealed record BeganImportRecord(Guid RecordUid, string Number, CatalogueUpsertResult Upsert, bool Replayed = false);

/// <summary>One opening-stock line, already decoded from the source's own unit.</summary>
[EditionFeature(Feature.ImportExportInterchange)]
public readonly record struct OpeningStockLine(Guid ProductUid, Quantity Quantity, Guid? BatchUid = null);
