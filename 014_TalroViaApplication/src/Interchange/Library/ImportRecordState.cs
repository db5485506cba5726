/*
 * Marks whether an import record is still running or has completed.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum ImportRecordState
{
    /// <summary>Still being filled in.</summary>
    Running = 0,
    Complete = 1
}
