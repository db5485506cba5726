using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;

namespace TalroVia.Application.Sales;

public interface IProductEntry
{
    /// <summary>The most recent call to <see cref="Submit"/>; default until then.</summary>
    ProductEntryFeedback LastSubmission { get; }

    /// <summary>
    /// Treats the submission as a product code (the scanner, or the cashier typing
    /// one) and adds the product to the active sale.
    /// </summary>
    ProductEntryOutcome Submit(string text);

    /// <summary>
    /// How many rows a lookup returns at most — enough to choose from, bounded
    /// at search speed. A family is one row, not one per variant.
    /// </summary>
    /// <remarks>
    /// 500, not fifty: the catalogue's population is not 50 and
    /// a capped answer read as the whole truth undercounted past the
    /// ceiling. Raised to surface the cap rather than to print past it.
    /// </remarks>
    const int FindLimit = 500;

    /// <summary>
    /// Looks a product up by name, without changing the sale.
    /// </summary>
    /// <returns>
    /// What the lookup did, for the page to paint the rows or say there are
    /// none. The rows themselves are on <see cref="SearchResults"/>, which is
    /// the only place a ranking may be read from.
    /// </returns>
    /// <remarks>
    /// A name is not a code the sale may rest on: identity is decided by the
    /// Uid a <see cref="ProductHit"/> carries, never by what was typed.
    /// </remarks>
    ProductEntryOutcome PreviewSearch(string text);

    /// <summary>The ranked rows of the last lookup.</summary>
    IReadOnlyList<ProductHit> SearchResults { get; }

    /// <summary>Adds the ranked match the cashier chose.</summary>
    ProductEntryOutcome AddSearchResult(Guid productUid);

    /// <summary>The approval a held line is waiting on, or null.</summary>
    PendingApprovalLine? PendingApproval { get; }

    /// <summary>Adds the held line on the approver's authority.</summary>
    ProductEntryOutcome AddWithApproval(Guid approver);

    /// <summary>The batch choice the sale is waiting on, or null.</summary>
    PendingBatchChoice? PendingBatch { get; }

    /// <summary>Holds the chosen batch, with the reason for any override.</summary>
    ProductEntryOutcome AddFromBatch(Guid batchUid, string overrideReason);

    /// <summary>
    /// Prepares a lookup so a caller can run it on a worker thread: the
    /// business work happens there, and <see cref="ApplyPreview"/> is what stores its
    /// answer on the UI thread. Null when the desk does not prepare lookups.
    /// </summary>
    Func<ProductEntrySearch>? PreparePreview(string text) => null;

    /// <summary>
    /// Stores a <see cref="PreparePreview"/> answer on the desk.
    /// </summary>
    ProductEntryOutcome ApplyPreview(string text, ProductEntrySearch found)
        => PreviewSearch(text);

    /// <summary>Which market <see cref="PreviewSearch"/> reads.</summary>
    /// <remarks>
    /// Everything by default, so every other caller keeps its behaviour.
    /// </remarks>
    ProductSearchMode SearchMode { get => ProductSearchMode.Everything;
        // The default setter discards the value, so on a desk that does not implement this
        // property, setting a narrower mode has no effect and reading it back still gives
        // Everything. An implementation that honours the mode has to supply both the getter and
        // the setter.
        set { } }

    /// <summary>The families the last find matched. Null before a find.</summary>
    IReadOnlyList<FamilySummary>? SearchFamilies => null;

    /// <summary>How many rows the ceiling cut, when it cut any. Null otherwise.</summary>
    int? SearchTotalMatches => null;

    /// <summary>The code a device find matched exactly; empty otherwise.</summary>
    string SearchExactDeviceCode => "";

    /// <summary>Whether the text is a barcode or SKU that Enter adds outright, as a scan does; false on a desk that does not say.</summary>
    bool IsExactCode(string text) => false;

    /// <summary>
    /// Adds the ranked match the cashier chose, or the <see cref="FamilySummary"/> a
    /// family reduces to when levels remain to choose between.
    /// </summary>
    /// <param name="productUid">The product the cashier chose.</param>
    /// <param name="packUid">
    /// The pack, for a family answer — naming the offer the cashier picked — or null for
    /// the flat answer, which keeps its one remaining level.
    /// </param>
    ProductEntryOutcome AddSearchResult(Guid productUid, Guid? packUid)
        => packUid is null
            ? AddSearchResult(productUid)
            : ProductEntryOutcome.Unresolved;

    /// <summary>
    /// Prepares a find to run on a worker thread, before its answer reaches the desk.
    /// Null when the desk does not prepare finds.
    /// </summary>
    Func<FindProductAnswer>? PrepareFind(string text) => null;

    /// <summary>Prepares a find narrowed by the given filters.</summary>
    /// <remarks>
    /// Defaulted to the text alone, so a stub that overrode the overload above keeps
    /// its behaviour.
    /// </remarks>
    Func<FindProductAnswer>? PrepareFind(string text, FindFilterQuery filters)
        => PrepareFind(text);

    /// <summary>Stores a <see cref="PrepareFind(string)"/> answer on the desk, on the UI
    /// thread.</summary>
    void ApplyFind(FindProductAnswer answer) { }

    /// <summary>
    /// Opens a found row.
    /// </summary>
    /// <remarks>
    /// The members below default to the conservative answer — nothing found, no
    /// batch asked for — so a stub that overrode only the members above still
    /// compiles.
    /// </remarks>
    ProductEntryOutcome AddFound(Guid productUid, Guid? packUid)
        => ProductEntryOutcome.Unresolved;

    /// <summary>
    /// Opens a found device by its code — the same decision as <see cref="Submit"/>.
    /// </summary>
    ProductEntryOutcome AddFoundDevice(string code)
        => ProductEntryOutcome.Unresolved;

    /// <summary>
    /// Holds the batch the cashier chose from the find page, with no
    /// override reason.
    /// </summary>
    ProductEntryOutcome AddFromBatch(Guid batchUid)
        => AddFromBatch(batchUid, "");

    /// <summary>
    /// The batch-override stop, for the page's modal (<see cref="PendingBatchOverride"/>).
    /// </summary>
    PendingBatchOverride? PendingOverride => null;

    /// <summary>Opens the chosen batch over the stop, with who approved and why.</summary>
    ProductEntryOutcome AddFromBatchWithApproval(Guid approver, string reason)
        => ProductEntryOutcome.Ignored;

    /// <summary>Clears a pending quantity prompt.</summary>
    void DismissPendingQuantity() { }

    /// <summary>The quantity the sale is waiting on, or null.</summary>
    PendingQuantityPrompt? PendingQuantity { get; }

    /// <summary>
    /// Completes the hold waiting on a quantity.
    /// </summary>
    ProductEntryOutcome AddWithQuantity(decimal quantity);

    /// <summary>
    /// The hold the picked pack opened (<see cref="PendingVariantChoice"/>).
    /// </summary>
    PendingVariantChoice? PendingVariant { get; }

    /// <summary>
    /// Adds the variant the cashier chose.
    /// </summary>
    ProductEntryOutcome AddVariant(Guid productUid);

    /// <summary>
    /// The captured code the sale could not resolve, or null.
    /// </summary>
    UnresolvedScanPrompt? Unresolved { get; }

    /// <summary>The serial the sale is waiting on, or null.</summary>
    /// <remarks>
    /// Defaulted to nothing, so a stub that overrode only the members above keeps
    /// compiling.
    /// </remarks>
    PendingSerialCapture? PendingSerial => null;

    /// <summary>Adds a known device by serial to the active sale.</summary>
    ProductEntryOutcome AddSerialCode(string code, string secondImei = "")
        => TalroVia.Application.Sales.ProductEntryOutcome.Ignored;
}
