namespace TalroVia.Presentation.Localisation;

/// <summary>
///   Dotted catalog keys for the shared table's export and selection affordances.
///   Each entry is built through <see cref="ResourceKey.For(string)"/>, so a catalog
///   entry removed or renamed turns into a compile error rather than a catalog-time
///   rejection on startup.
/// </summary>
public static class TableStringKeys
{
	/// <summary>"Export PDF" button caption.</summary>
	public static readonly ResourceKey ExportPdf = ResourceKey.For("table.export.pdf");

	/// <summary>"Export Excel" button caption.</summary>
	public static readonly ResourceKey ExportExcel = ResourceKey.For("table.export.excel");

	/// <summary>"Export CSV" button caption.</summary>
	public static readonly ResourceKey ExportCsv = ResourceKey.For("table.export.csv");

	/// <summary>Button-group accessible name for the export buttons.</summary>
	public static readonly ResourceKey ExportGroup = ResourceKey.For("table.export.group");

	/// <summary>"Select on this page" selection-scope entry.</summary>
	public static readonly ResourceKey SelectionPage = ResourceKey.For("table.selection.page");

	/// <summary>"Select all N rows" selection-scope entry.</summary>
	public static readonly ResourceKey SelectionAll = ResourceKey.For("table.selection.all");

	/// <summary>"Select none" selection-scope entry.</summary>
	public static readonly ResourceKey SelectionNone = ResourceKey.For("table.selection.none");

	/// <summary>Accessible name for the select-column checkbox.</summary>
	public static readonly ResourceKey SelectionGroup = ResourceKey.For("table.selection.group");

	/// <summary>"nn selected" trigger-chip caption.</summary>
	public static readonly ResourceKey SelectionCount = ResourceKey.For("table.selection.count");

	/// <summary>Pager caption reading "Page n of m".</summary>
	public static readonly ResourceKey PagerCaption = ResourceKey.For("table.pager.caption");

	/// <summary>"Previous page" pager button name.</summary>
	public static readonly ResourceKey PagerPrevious = ResourceKey.For("table.pager.previous");

	/// <summary>"Next page" pager button name.</summary>
	public static readonly ResourceKey PagerNext = ResourceKey.For("table.pager.next");

	/// <summary>Accessible name prefix for a resizable column's grip.</summary>
	public static readonly ResourceKey ResizeColumn = ResourceKey.For("table.resize.column");

	/// <summary>Appended to a column header's accessible name when it is sorted ascending.</summary>
	public static readonly ResourceKey SortedAscending = ResourceKey.For("table.sort.ascending");

	/// <summary>Appended to a column header's accessible name when it is sorted descending.</summary>
	public static readonly ResourceKey SortedDescending = ResourceKey.For("table.sort.descending");

	/// <summary>Appended to a sortable column header's accessible name when it is not the sort column.</summary>
	public static readonly ResourceKey Sortable = ResourceKey.For("table.sort.none");

	/// <summary>Shown when a cell's value has no PDF font form, per the table contract.</summary>
	public static readonly ResourceKey ExportUnrepresentable = ResourceKey.For("table.export.unrepresentable");

	/// <summary>
	///   Toast after a table is exported, with the path as the argument.
	/// </summary>
	public static readonly ResourceKey ExportSaved = ResourceKey.For("table.export.saved");

	/// <summary>Toast when the export could not be written, with the reason as the argument.</summary>
	public static readonly ResourceKey ExportFailed = ResourceKey.For("table.export.failed");

	/// <summary>
	///   Notice when the role's plan does not let it export the exported page, with the role
	///   as the argument.
	/// </summary>
	public static readonly ResourceKey ExportRefused = ResourceKey.For("table.export.refused");

	/// <summary>
	///   The PDF footer's first field - "Page n of m" - with this page's number as the
	///   argument.
	/// </summary>
	public static readonly ResourceKey ExportPageOf = ResourceKey.For("table.export.page_of");
}
