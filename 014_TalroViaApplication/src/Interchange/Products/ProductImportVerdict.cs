using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum ProductImportVerdict
{
    /// <summary>
    /// The preview is built and nothing has been saved.
    /// </summary>
    PreviewReady = 1,
    /// <summary>
    /// The import was saved.
    /// </summary>
    Done = 2,

    /// <summary>
    /// The FILE could not be read into rows at all — unreadable, or a header that
    /// names a column the import does not know. No shop was read: nothing was validated and
    /// nothing will be saved, because there is no set of rows to judge. Distinct from
    /// RefusedRowsNotReady, which IS about the shop: the file was fine, the rows were not.
    /// </summary>
    RefusedFile = 3,

    /// <summary>
    /// Rows were parsed, but every one of them carries an Error — the shop has nothing this
    /// file can improve. AllOrNothing turns this away by policy anyway, but Fix-with-defaults
    /// is NOT "has a non-Error PreviewReport": once a default can lift FixableProblem/
    /// PathProblem (UnavailableReason does NOT block save — that is the other shape), a file
    /// whose every Error was unfixable would still look "fixable" and the Fix button could
    /// only waste a visit to the user's file system. This is that case, named, so the page
    /// never has to guess it from a count.
    /// </summary>
    RefusedRowsNotReady = 4,

    /// <summary>
    /// The file held nothing to import.
    /// </summary>
    NothingToImport = 5,
    /// <summary>
    /// The user cancelled the import.
    /// </summary>
    Cancelled = 6,

    /// <summary>
    /// Save was pressed again while an import from another computer for this shop was
    /// already running. Nothing ran; the user is told to wait, not that the file is wrong.
    /// Same reserve as AddressBookImportVerdict, for the same reason.
    /// </summary>
    AlreadyRunning = 7,

    /// <summary>
    /// The file was already read through Preview. Naming what that read would save is all the
    /// shop wants before it decides, and re-reading the file for that would let a file changed
    /// in the meantime give the shop a different count than the one Preview showed.
    /// </summary>
    SummaryReady = 8,

    /// <summary>
    /// A file that WITHDRAWS opening stock on a family product or on a product this
    /// import itself just created is not saved on the spot, naming what it would move.
    /// Nothing was written, so this is the closest thing this enumeration has to a Cancelled the
    /// user chose - except the choice is not available from where they are standing.
    /// </summary>
    OpeningStockNeedsApproval = 9
}
