using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
namespace TalroVia.Presentation.Features.Interchange;
public sealed partial class ProductImportFlowViewModel : LocalisedViewModel
{
	/// <summary>Names the required columns that cannot be found while the file has no named column to choose for them.</summary>
	public string CannotFindNote
	{
		get
		{
			var map = effectiveMap;
			// The note is shown only when the map cannot be used and there are no rows to pick
			// from; with rows on the page the required-column lines already say what is missing.
			if (map is null || map.IsUsable || matchRows.Count > 0) return string.Empty;
			return Localiser.Text(ProductsImportV2StringKeys.MatchCannotFind, Args(("fields", MissingFields(map))));
		}
	}

	public bool HasCannotFind => CannotFindNote.Length > 0;

	string MissingFields(ProductImportMap map)
		=> string.Join(", ", map.Missing.Select(ColumnLabel));

	/// <summary>The column's name in the shopkeeper's language, or the name itself where no wording is kept for it.</summary>
	string ColumnLabel(string columnName)
		=> ProductImportColumnStringKeys.Of(columnName) is { } key ? Text(key) : columnName;

	/// <summary>Builds the match page's rows from the file's first line, one per named column, each on the column the automatic reading gives it.</summary>
	void BuildMatch(Dictionary<int, string> keptChoices = null)
	{
		if (sheet is null || sheet.Rows.Count == 0) return;
		matchBuilt = true;
		var header = sheet.Rows[0];
		var view = services.EditionView;
		var map = ProductImportMapping.Map(header, view);
		automaticMap = map;
		var notImported = new ColumnTarget(null, Text(SetupImportStringKeys.MatchNotImported), string.Empty, string.Empty);
		// Required columns come first and the rest are grouped, which fixes the order of the
		// choices every row offers after the not-imported entry.
		var columns = ProductImportColumns.For(view)
			.OrderByDescending(each => each.Required)
			.ThenBy(each => each.Group)
			.ToList();
		var targets = new List<ColumnTarget>(columns.Count + 1) { notImported };
		var byName = new Dictionary<string, ColumnTarget>(columns.Count, StringComparer.Ordinal);
		var target = new ColumnTarget[header.Count];
		foreach (var column in columns)
		{
			var choice = new ColumnTarget(column.Name, ColumnLabel(column.Name), column.Name, Text(GroupKey(column.Group)));
			targets.Add(choice);
			byName[column.Name] = choice;
			var at = map.IndexOf(column);
			// A column the automatic reading does not find leaves its slot null, and the row
			// starts on not imported.
			if (at >= 0) target[at] = choice;
		}
		// Examples are kept across rebuilds, such as a change of language, because they depend
		// only on the file; ForgetMatch clears them for the next file.
		examples ??= ExamplesOf(sheet, header.Count);
		var noExample = Text(ProductsImportV2StringKeys.MatchNoExamples);
		var rows = new List<ColumnMatchRow>(header.Count);
		for (var i = 0; i < header.Count; i++)
		{
			var name = HeaderText(header[i]);
			if (name.Length == 0) continue; // A column nobody named is read by nothing.
			var recognisability = ProductImportColumns.FindByHeader(ProductImportMapping.NormaliseHeader(name));
			var recognisable = recognisability is not null && recognisability.IsAvailableIn(view);
			var row = new ColumnMatchRow(i, name, examples[i] ?? noExample, targets, target[i] ?? notImported, recognisable, Localiser.Text(ProductsImportV2StringKeys.MatchPick, Args(("header", name))), OnAssigned);
			// A decision already made holds through a rebuild instead of landing back on whatever the file's names say.
			if (keptChoices is not null && keptChoices.TryGetValue(i, out var keptColumn)) row.Reset(keptColumn is not null && byName.TryGetValue(keptColumn, out var keptTarget) ? keptTarget : notImported);
			rows.Add(row);
		}
		namedColumns = rows.Count;
		matchRows = rows;
		ShownMatchRows.Clear();
		for (var i = 0; i < Math.Min(Shown, rows.Count); i++) ShownMatchRows.Add(rows[i]);
		Notify(nameof(MatchRows));
		Notify(nameof(HasMatchRows));
		Notify(nameof(HasMoreMatchRows));
		RefreshMatch();
	}

	/// <summary>Clears the match built for the file that is leaving.</summary>
	void ForgetMatch()
	{
		matchBuilt = false;
		effectiveMap = null;
		automaticMap = null;
		matchRows = [];
		ShownMatchRows.Clear();
		namedColumns = 0;
		examples = null;
		RequiredRows = [];
		ForgetProducts();
	}

	/// <summary>Names the match page again in the language just chosen, keeping every decision that was made.</summary>
	void RebuildMatchInNewLanguage()
	{
		var kept = new Dictionary<int, string>(matchRows.Count);
		// Rows are keyed by their column index in the file, which stays the same across a rebuild
		// of the same sheet.
		foreach (var row in matchRows) kept[row.Index] = row.Selected.Column;
		BuildMatch(kept);
	}

	const int Shown = 30;

	const int ExampleLines = 50;

	const int ExampleVariants = 3;

	/// <summary>The example shown for each column of the file, the distinct values read down the first lines joined with a middle dot – <c>null</c> where no cell in the inspected lines has a word.</summary>
	static string[] ExamplesOf(TabularSheet source, int width)
	{
		var seen = new List<string>[width];
		// Line 0 is the header, so the bound adds one: a sheet with 200 lines inspects lines 1 to
		// 50, and a sheet with only a header inspects none, leaving every example null.
		var inspected = Math.Min(source.Rows.Count, ExampleLines + 1);
		for (var i = 1; i < inspected; i++)
		{
			var row = source.Rows[i];
			// Short rows are read only as far as they go, and cells beyond the header's width are
			// ignored, so a ragged sheet never indexes past either array.
			for (var column = 0; column < Math.Min(width, row.Count); column++)
			{
				var value = (row[column] ?? string.Empty).Trim();
				if (value.Length == 0) continue;
				var list = seen[column];
				// Once a column holds three distinct values it is not looked at again, so later
				// lines cost nothing for it; a repeat value does not count toward the three.
				if (list is null || list.Count < ExampleVariants)
				{
					var shown = Shortened(value);
					list ??= seen[column] = [];
					if (!list.Contains(shown)) list.Add(shown);
				}
			}
		}
		var examples = new string[width];
		for (var i = 0; i < width; i++) if (seen[i] is { } list) examples[i] = string.Join(" · ", list);
		return examples;
	}

	static string Shortened(string value)
	{
		if (value.Length <= ExampleLength) return value;
		var end = ExampleLength - 1;
		// Cutting between the halves of a surrogate pair would leave half a character; stepping
		// back one keeps the pair whole. With a limit of 30, 29 characters are kept, or 28 if the
		// 29th starts a pair, and the ellipsis is added.
		if (char.IsHighSurrogate(value[end - 1])) end--;
		return value[..end] + "…";
	}

	/// <summary>Keeps each column read by one row only: another row that had chosen the same column goes back to leaving its column out.</summary>
	void OnAssigned(ColumnMatchRow changed)
	{
		var chosen = changed.Selected.Column;
		if (chosen is not null)
		{
			foreach (var row in matchRows)
				if (!ReferenceEquals(row, changed) && string.Equals(row.Selected.Column, chosen, StringComparison.Ordinal)) row.Reset(row.Choices[0]);
		}
		RefreshMatch();
		// Any change of choice makes the names already read and the check out of date, so both are
		// cleared before the wizard is told.
		ForgetProducts();
		ResetCheck();
		NotifyWizard();
	}

	/// <summary>Reads the map again from what the shopkeeper has chosen and refreshes the match page's count, required columns and notes.</summary>
	void RefreshMatch()
	{
		if (sheet is null || sheet.Rows.Count == 0) return;
		var map = ProductImportMapping.Map(EffectiveHeader(), services.EditionView);
		effectiveMap = map;
		MatchRecognisedText = Localiser.Text(ProductsImportV2StringKeys.MatchRecognised, Args(("found", services.Formatter.Count(map.Mapped.Count)), ("total", services.Formatter.Count(namedColumns))));
		var required = new List<RequiredColumnLine>(2);
		foreach (var column in ProductImportColumns.All.Where(each => each.Required))
		{
			var found = map.IndexOf(column) >= 0;
			required.Add(new RequiredColumnLine(column.Name, ColumnLabel(column.Name), Text(found ? ProductsImportV2StringKeys.MatchFound : ProductsImportV2StringKeys.MatchNotFound), found ? StatusTone.Positive : StatusTone.Warn));
		}
		RequiredRows = required;
		// These notes come from the automatic reading of the file's own names, not from the
		// shopkeeper's choices, so picking a column does not clear them.
		NotInEditionNote = automaticMap is { NotInThisEdition: { Count: > 0 } away } ? Localiser.Text(ProductsImportV2StringKeys.MatchNotInEdition, Args(("columns", string.Join(", ", away)))) : string.Empty;
		DuplicatesNote = automaticMap is { DuplicateHeaders: { Count: > 0 } clash } ? Localiser.Text(ProductsImportV2StringKeys.MatchDuplicates, Args(("columns", string.Join(", ", clash)))) : string.Empty;
		Notify(nameof(MatchRecognisedText));
		Notify(nameof(RequiredRows));
		Notify(nameof(NotInEditionNote));
		Notify(nameof(HasNotInEdition));
		Notify(nameof(DuplicatesNote));
		Notify(nameof(HasDuplicates));
		Notify(nameof(MappingComplete));
		Notify(nameof(CannotFindNote));
		Notify(nameof(HasCannotFind));
		Notify(nameof(NextDisabledReason));
		RefreshPictureMatch();
	}

	/// <summary>The workbook's first line as it will be read: each column the shopkeeper chose is read as that column, and each one set not to be imported is read by nothing.</summary>
	string[] EffectiveHeader()
	{
		var header = sheet.Rows[0].ToArray();
		// A chosen column replaces the cell only when the shopkeeper picked it; an automatic row
		// keeps the file's own text so the mapping reads it as before. A row set to leave its
		// column out is blanked when that was a choice, or when the automatic reading would
		// otherwise name a column from it.
		foreach (var row in matchRows) if (row.Selected.Column is { } chosen) header[row.Index] = row.IsAutomatic ? header[row.Index] : chosen; else if (!row.IsAutomatic || row.NamesAColumn) header[row.Index] = string.Empty;
		return header;
	}

	/// <summary>The file's lines with the first line read as <see cref="EffectiveHeader"/>; the sheet's own lines when every row keeps its automatic reading.</summary>
	IReadOnlyList<IReadOnlyList<string>> EffectiveRows()
	{
		var rows = sheet.Rows;
		// With no row changed the sheet's own lines are passed unchanged, sparing a copy of the
		// whole file.
		if (matchRows.All(each => each.IsAutomatic)) return rows;
		var own = new List<IReadOnlyList<string>>(rows.Count) { EffectiveHeader() };
		for (var i = 1; i < rows.Count; i++) own.Add(rows[i]);
		return own;
	}

	/// <summary>The cell as it is read for name matching – trimmed at both ends and of the byte-order mark a text editor writes first, which is invisible but must not throw a chosen column off the match.</summary>
	static string HeaderText(string cell) => (cell ?? string.Empty).Trim().TrimStart('\uFEFF').Trim();

	/// <summary>The section heading a group of related columns is shown under.</summary>
	static ResourceKey GroupKey(ProductImportColumnGroup group) => group switch
	{
		ProductImportColumnGroup.Core => ProductsImportV2StringKeys.MatchGroupCore,
		ProductImportColumnGroup.Classification => ProductsImportV2StringKeys.MatchGroupClassification,
		ProductImportColumnGroup.Counter => ProductsImportV2StringKeys.MatchGroupCounter,
		ProductImportColumnGroup.Stock => ProductsImportV2StringKeys.MatchGroupStock,
		ProductImportColumnGroup.Batches => ProductsImportV2StringKeys.MatchGroupBatches,
		ProductImportColumnGroup.Serials => ProductsImportV2StringKeys.MatchGroupSerials,
		ProductImportColumnGroup.Pharmacy => ProductsImportV2StringKeys.MatchGroupPharmacy,
		ProductImportColumnGroup.Packs => ProductsImportV2StringKeys.MatchGroupPacks,
		_ => ProductsImportV2StringKeys.MatchGroupVariants,
	};

	/// <summary>Whether the names read is running.</summary>
	public bool IsReadingNames => namesRead == StepRead.Running;

	/// <summary>Whether the names read finished with a usable summary.</summary>
	public bool HasNames => namesRead == StepRead.Finished && namesMessage.Length == 0 && namesSummary is not null;

	/// <summary>The words shown in place of the cards when the names could not be read; empty otherwise.</summary>
	public string NamesMessage => namesMessage;

	public bool HasNamesMessage => namesMessage.Length > 0;

	public IReadOnlyList<NameCard> NameCards => nameCards;

	public bool HasNameCards => HasNames && nameCards.Count > 0;

	public IReadOnlyList<string> NewOptionLines => HasNames ? newOptionNames : [];

	public bool HasNewOptions => NewOptionLines.Count > 0;

	/// <summary>Whether the names read found neither a card nor a new-option line to show.</summary>
	public bool HasNoNames => HasNames && nameCards.Count == 0 && newOptionNames.Count == 0;

	/// <summary>Whether the names step has an outcome to show and may be left.</summary>
	public bool NamesReady => HasNames;

	/// <summary>Reads the names the file would write into the catalogue, off the interface thread, and shows the outcome unless a later read has begun meanwhile.</summary>
	async Task ReadNamesAsync()
	{
		var who = services.Actor();
		if (who is null || sheet is null) return;
		var summarise = services.Summarise;
		if (summarise is null)
		{
			namesRead = StepRead.Finished;
			namesMessage = Text(SetupImportStringKeys.CheckRefused);
			NotifyNames();
			NotifyWizard();
			return;
		}
		// Taken before the first await so each read carries its own number; only the read whose
		// number still matches on return may show its outcome.
		var generation = ++namesGeneration;
		namesRead = StepRead.Running;
		namesMessage = string.Empty;
		NotifyNames();
		NotifyWizard();
		// The rows, exclusions, catalogue flag and edition are captured here on the interface
		// thread so the background work never reads the step's fields while the shopkeeper keeps
		// changing them.
		var rows = EffectiveRows();
		var excluded = ExcludedLines;
		var isCatalogue = catalogue is not null;
		var view = services.EditionView;
		var toProducts = -1;
		var toLibrary = 0;
		ImportFileSummary found = null;
		var message = string.Empty;
		try
		{
			var outcome = await Task.Run(() =>
			{
				// On a catalogue file the lines bound for the library are left out of what is summarised.
				var exclude = excluded;
				if (isCatalogue)
				{
					var routing = CatalogueRouter.Route(rows, view, excluded);
					toProducts = routing.ToProducts;
					toLibrary = routing.ToLibrary;
					if (routing.LibraryLines.Count > 0)
						exclude = excluded is { Count: > 0 } ? new HashSet<int>(excluded.Concat(routing.LibraryLines)) : routing.LibraryLines; // a fresh set of both for this one read, so the exclusions the step holds are never changed
				}
				return summarise(who, rows, exclude, CancellationToken.None);
			}).ConfigureAwait(true);
			if (outcome.Verdict != GuardVerdict.Executed) message = VerdictMessage(outcome.Verdict);
			else if (outcome.Result is { IsUsable: true } done) found = done;
			else message = Text(SetupImportStringKeys.CheckRefused);
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			message = Text(SetupImportStringKeys.CheckRefused);
		}
		// A read begun after this one has raised the generation, so this older outcome is dropped
		// rather than overwriting the newer one; the counters and message it gathered are
		// discarded with it.
		if (generation != namesGeneration) return;
		namesMessage = message;
		namesRead = StepRead.Finished;
		// -1 marks that no routing was done, as on a file that is not a catalogue.
		namesToProducts = isCatalogue ? toProducts : -1;
		namesToLibrary = toLibrary;
		if (found is not null) BuildNames(found);
		NotifyNames();
		NotifyWizard();
	}
}
