using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>An Add-from-library result.</summary>
/// <param name="Verdict">What happened.</param>
/// <param name="Refusals">Every row turned away, and why.</param>
/// <param name="Record">The interchange-log row (none when nothing was taken in).</param>
/// <param name="Added">New shop items made.</param>
/// <param name="Restored">Returning items switched back on.</param>
/// <param name="Skipped">Rows already taken in.</param>
/// <param name="Failed">Rows that could not be made.</param>
/// <param name="Products">The products of items just added.</param>
/// <param name="StockVerdict">What carrying new stock in did.</param>
/// <param name="NeedsApprovalFor">The approval id, when an item's stock needs a second pair of eyes.</param>
[EditionFeature(Feature.TheLibrary)]
public sealed record AddFromLibraryOutcome(
	AddFromLibraryVerdict Verdict,
	IReadOnlyList<AddLibraryRefusal> Refusals,
	ImportRecordSummary? Record,
	int Added,
	int Restored,
	int Skipped,
	int Failed,
	IReadOnlyList<AddedLibraryItem> Products,
	AdjustmentVerdict StockVerdict,
	long NeedsApprovalFor = 0,
	bool Stopped = false,
	int Limit = 0,
	int PastLimit = 0,
	int ProductsAdded = 0);

/// <summary>A Make-a-product result — the one new product the option becomes, or why it could not.</summary>
/// <param name="Reason">The refusal carried whole, when there is one.</param>
/// <param name="Products">The new product's library item(s), when any were returned.</param>
[EditionFeature(Feature.TheLibrary)]
public sealed record MakeLibraryProductOutcome(
	MakeLibraryProductVerdict Verdict,
	Guid? ProductUid,
	AddLibraryReason? Reason = null,
	IReadOnlyList<AddedLibraryItem>? Products = null);

/// <summary>A ReadLibraryItem request — the library account a screen holds alongside its catalogue
/// and prices.</summary>
/// <param name="ItemUids">The page to read.</param>
/// <param name="WithOptions">The size and colour matrix with it; an item with no options is a
/// one-item matrix.</param>
[EditionFeature(Feature.TheLibrary)]
public sealed record ReadLibraryItemRequest(
	IReadOnlyList<Guid> ItemUids,
	bool WithOptions = false);

/// <summary>A library item's cells, with the cells of its options.</summary>
[EditionFeature(Feature.TheLibrary)]
public sealed record LibraryItemCells(
	Guid ItemUid,
	LibraryItemRows Rows,
	IReadOnlyList<LibraryOptionCells> Options);

/// <summary>One size or colour of a matrix read.</summary>
[EditionFeature(Feature.TheLibrary)]
public sealed record LibraryOptionCells(
	LibraryItem Option,
	LibraryItemRows Rows,
	bool InShop);
