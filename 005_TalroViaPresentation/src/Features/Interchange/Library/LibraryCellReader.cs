using System.Globalization;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>
/// Reads a Library row's measured cells (Pack and Option rows alike) back
/// out by their header-constant names, and keeps a grid row's
/// identity when its header is named rather than ordinal — the one row-cell
/// encoding the Library's views all share.
/// </summary>
[EditionFeature(Feature.CatalogueInterchange)]
public static class LibraryCellReader
{

	private const string PackUnitColumn = "pack_unit";
	private const string PackFactorColumn = "pack_factor";
	private const string PackPriceColumn = "pack_sell_price";
	private const string PackBoughtColumn = "pack_is_bought";
	private const string PackDefaultBuyColumn = "pack_default_buy";
	private const string VariantKeyColumn = "variant_key";

	/// <summary>
	/// The packs a Library row's own cells carry, the exporter's deterministic
	/// pack column trio walked across non-empty unit cells, first occurrences
	/// only, Bought sense included.
	/// </summary>
	public static IReadOnlyList<LibraryPackFacts> PacksOf(LibraryItemRows? cells, bool continuationRowsOnly = false)
	{
		if (cells is null || cells.Rows.Count is 0) return Array.Empty<LibraryPackFacts>();

		var unitColumn = IndexOf(cells.Header, PackUnitColumn);
		var factorColumn = IndexOf(cells.Header, PackFactorColumn);
		var priceColumn = IndexOf(cells.Header, PackPriceColumn);
		var boughtColumn = IndexOf(cells.Header, PackBoughtColumn);
		var defaultBuyColumn = IndexOf(cells.Header, PackDefaultBuyColumn);
		// Unit and factor are the only required columns; a missing price, bought or default column
		// reads as empty cells.
		if (unitColumn < 0 || factorColumn < 0) return Array.Empty<LibraryPackFacts>();

		var packs = new List<LibraryPackFacts>();
		// Skipping the first row leaves only continuation rows.
		var rows = continuationRowsOnly ? cells.Rows.Skip(1) : cells.Rows;
		foreach (var cellRow in rows)
		{
			var code = Cell(cellRow, unitColumn).Trim();
			if (code.Length is 0) continue;
			// A factor that is not a whole number of at least 1 drops the row, so every returned
			// pack has a Factor of 1 or more.
			if (!int.TryParse(Cell(cellRow, factorColumn).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitsPerPack) || unitsPerPack < 1) continue;
			// Unit codes compare case-insensitively and the first row wins, so a later "BOX" after
			// "box" adds nothing.
			if (packs.Any(each => string.Equals(each.Code, code, StringComparison.OrdinalIgnoreCase))) continue;

			packs.Add(new LibraryPackFacts(
				Code: code,
				Factor: unitsPerPack,
				PriceHint: priceColumn >= 0 ? Money(Cell(cellRow, priceColumn)) : null,
				IsBought: !IsNo(Cell(cellRow, boughtColumn)),
				IsDefaultBuy: IsYes(Cell(cellRow, defaultBuyColumn))));
		}

		return packs;
	}

	/// <summary>
	/// The facts the Group editor's option row displays for one
	/// option: its naming cue derives from the variant key components — the
	/// first of them is the option's own value name, the rest (Pack,
	/// capacity) its cue, and never its name — with its own name its
	/// fallback (a storeless catalogue has no option facts).
	/// </summary>
	public static LibraryOptionFacts OptionOf(LibraryItem option, LibraryItemRows? cells, bool inShop)
	{
		ArgumentNullException.ThrowIfNull(option);

		// The variant key encoding — '=' joins a column to its value,
		// ';' ends one property — because the option's cue derives from its
		// single grid row's key components: the first is its value name's,
		// the rest (Pack, capacity) its cue, and never its name.
		var components = new List<string>();
		if (cells is not null && cells.Rows is { Count: > 0 })
		{
			var keyColumn = IndexOf(cells.Header, VariantKeyColumn);
			if (keyColumn >= 0)
			{
				// Only the first row's key is read; later rows of the option never change its name
				// or cue.
				foreach (var pair in Cell(cells.Rows[0], keyColumn).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				{
					var separator = pair.IndexOf('=', StringComparison.Ordinal);
					// A pair with no '=' is taken whole as its value, so "Red" and "colour=Red"
					// both give "Red".
					var value = (separator < 0 ? pair : pair[(separator + 1)..]).Trim();
					if (value.Length > 0) components.Add(value);
				}
			}
		}

		// With key components "Red", "6-pack" and "1L", the name is "Red" and the cue "6-pack ·
		// 1L"; with none, the option's own name is used and the cue is empty.
		var name = components.Count > 0 ? components[0] : option.Name;
		var cue = components.Count > 1 ? string.Join(" · ", components.Skip(1)) : string.Empty;

		// Delete is offered exactly where the domain's option deletion would
		// not refuse — inactive, an unreferenced variant — the Builder's
		// own eligibility rule; a disabled button is a pending fix, never a
		// way to smuggle a refused deletion into the editor buffer.
		var deletable = !inShop && !option.Discontinued && option.State is LibraryItemState.InLibrary;

		return new LibraryOptionFacts(option.Uid, name, cue, option.PriceHint, option.MrpHint, deletable);
	}

	private static int IndexOf(IReadOnlyList<string> header, string name)
	{
		for (var index = 0; index < header.Count; index++)
		{
			if (string.Equals(ProductImportMapping.NormaliseHeader(header[index] ?? string.Empty), name, StringComparison.Ordinal)) return index;
		}

		return -1;
	}

	/// <summary>
	/// Out-of-range or negative indexes and null cells read as empty, so absent columns never
	/// throw.
	/// </summary>
	private static string Cell(IReadOnlyList<string> row, int index) => index < 0 || index >= row.Count ? string.Empty : row[index] ?? string.Empty;

	private static bool IsYes(string text)
	{
		var normalised = text.Trim().ToLowerInvariant();
		return normalised is "yes" or "y" or "true" or "1";
	}

	private static bool IsNo(string text)
	{
		var normalised = text.Trim().ToLowerInvariant();
		return normalised is "no" or "n" or "false" or "0";
	}

	private static decimal? Money(string text) =>
		decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0m ? value : null;
}
