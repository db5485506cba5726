/*
 * Picks a product's fate on a move to the library: move, archive or leave alone.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum MoveToLibraryAction
{
    Move = 1,
    Archive = 2,
    LeaveAlone = 3
}
