using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Turns label-run requests into printed output — one picture per label once the layout is
/// planned.
///
/// <para>
/// The run works out the same for a preview and for the print that follows it, so the whole
/// answer is worked out in one place: <see cref="Analyse"/> decides each row's fate, the page
/// layout and its refusals (<see cref="Plan"/>), and how many copies go in (<c>Compose</c>);
/// drawing happens either for every page (<c>Compose</c>) or for the single page one is shown
/// (<see cref="RenderPage"/>).
/// </para>
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed partial class DesignedLabelComposer
{
	/// <summary>The resolution a test sheet is rendered at.</summary>
	public const int SheetDotsPerInch = 300;

	/// <summary>The identity one tag bitmap is rendered under.</summary>
	private readonly record struct SolveKey(
		System.Guid DesignUid,
		int Revision,
		System.Guid ProductUid,
		string Barcode,
		System.Guid BatchUid,
		bool SkuAsBarcode,
		LabelLevel Level,
		LabelPromotion? Promotion,
		WeighedLabel Weighed);

	/// <summary>One line solved under its own exact fields.</summary>
	private sealed record Solved(
		LabelFieldValues Values,
		LabelRecipeResult Result,
		LabelSkuFix SkuFix)
	{
		/// <summary>
		/// <c>true</c> when the line can print — its recipe offers a picture, or it is an older
		/// one-field template with no recipe at all, drawn as it always was.
		/// </summary>
		public bool IsOffered => Result is null || Result.IsOffered;
	}

	private sealed record RowState(
		int Index,
		DesignedLabelRequest Request,
		SolveKey Key,
		Solved Solved,
		LabelHeldBack Held)
	{
		/// <summary>
		/// Negative copy counts are treated as zero.
		/// </summary>
		public int Copies => System.Math.Max(0, Request.Copies);

		/// <summary>
		/// <c>true</c> when the line prints — it was not held back, which means its code, its level
		/// and its paper all went together.
		/// </summary>
		public bool Fits => Held is null;
	}

	private sealed record Analysis(
		IReadOnlyList<RowState> Rows,
		IReadOnlyList<RowState> Printing,
		LabelRunRefusal? Refusal,
		LabelPageLayout? Layout,
		LabelRunPages Pages,
		IReadOnlyList<LabelPlainOption> PlainOptions,
		int InRun,
		int Dropped,
		string PackCode);

	/// <summary>One paper a run is printing on, by its outside measurements.</summary>
	private readonly record struct Paper(int Width, int Height, string Pack);

	private readonly ILocaliser localiser;
	private readonly IValueFormatter formatter;
	private readonly ILabelTextMetrics metrics;
	private readonly ILabelQrEncoder qr;
	private readonly System.Func<LabelRecipeInput, LabelRecipeResult> solver;
	private readonly System.Func<int, MonochromeBitmap?> logoAtDots;
	private readonly LabelCaptions captions;

	public DesignedLabelComposer(ILocaliser localiser, IValueFormatter formatter,
		ILabelTextMetrics metrics, ILabelQrEncoder qr,
		System.Func<LabelRecipeInput, LabelRecipeResult>? solver = null,
		System.Func<int, MonochromeBitmap?>? logoAtDots = null)
	{
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(formatter);
		ArgumentNullException.ThrowIfNull(metrics);
		ArgumentNullException.ThrowIfNull(qr);
		this.localiser = localiser;
		this.formatter = formatter;
		this.metrics = metrics;
		this.qr = qr;
		// Without a solver, the built-in recipes are used.
		this.solver = solver ?? LabelRecipes.Build;
		// Without a logo source, every size yields no logo.
		this.logoAtDots = logoAtDots ?? (static _ => null);
		captions = LabelCaptionText.From(localiser);
	}

	/// <summary>
	/// What this run will print.
	///
	/// <para>
	/// Each row's copies and fate, and the layout the run prints on — built once, here, and
	/// read straight back by both preview and print. It renders nothing, so the preview that asks
	/// and the bytes that are sent cannot disagree.
	/// </para>
	/// </summary>
	public LabelRunPlan Plan(IReadOnlyList<DesignedLabelRequest> requests, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(requests);
		ArgumentNullException.ThrowIfNull(output);

		var a = Analyse(requests, output);
		var rows = new List<LabelRunPlanRow>();
		rows.AddRange(a.Rows.Select(row => new LabelRunPlanRow(row.Index, row.Copies, row.Fits,
			row.Held?.Reason, row.Held?.Unsuitable, row.Solved?.SkuFix)));

		return new LabelRunPlan(rows,
			a.Refusal, a.Layout, a.Pages, a.PlainOptions, a.Dropped, a.PackCode);
	}

	/// <summary>
	/// The run's 1-bit pictures — one per label on a roll, one per page on a sheet — and the
	/// <see cref="ReceiptDocument"/> that carries them.
	/// </summary>
	public LabelRunComposition Compose(System.Guid runUid,
		IReadOnlyList<DesignedLabelRequest> requests, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(requests);
		ArgumentNullException.ThrowIfNull(output);

		var a = Analyse(requests, output);
		// Held rows with no copies are left out of the report, because they would print nothing
		// anyway.
		var held = a.Rows.Where(row => row.Held is not null && row.Copies > 0)
			.Select(row => row.Held!).ToArray();
		int dpi = output.DotsPerInch;

		// A refused or empty run returns no document and no pages. The held rows and the pack code
		// are still reported so the caller can explain why.
		if (a.Refusal is not null || a.Printing.Count == 0 || a.InRun == 0)
			return new LabelRunComposition(null, 0, held, a.Refusal, default, 0, a.PackCode);

		// Rows with the same SolveKey share one bitmap, so a repeated product is rasterised once.
		// Logos are cached per dot size across the whole run.
		var drawn = new Dictionary<SolveKey, MonochromeBitmap>();
		var logos = new Dictionary<int, MonochromeBitmap>();
		var labels = new List<MonochromeBitmap>(a.InRun);
		int toGo = a.InRun;

		foreach (var row in a.Printing)
		{
			// toGo starts at the capped count, so rows past the cap add nothing and are not drawn.
			if (toGo == 0) break;
			if (!drawn.TryGetValue(row.Key, out var bitmap))
			{
				bitmap = Draw(row.Request, row.Solved, dpi, logos);
				drawn[row.Key] = bitmap;
			}
			// A row may be cut part-way through when the cap falls inside its copies.
			int n = System.Math.Min(row.Copies, toGo);
			for (int i = 0; i < n; i++) labels.Add(bitmap);
			toGo -= n;
		}

		var elements = new List<ReceiptElement>();

		if (a.Layout is { } layout)
			foreach (var picture in LabelPageRenderer.Render(layout, labels,
				new LabelPageOptions(dpi, layout.Kind == LabelPageKind.PreCut, false)))
				elements.Add(new ReceiptImage(picture));
		else
			foreach (var picture in labels) elements.Add(new ReceiptImage(picture));

		// Gap and mark media settings apply only to roll output. They are taken from the first
		// printing design that has a stock.
		var stock = output.IsSheet
			? null
			: a.Printing.Select(row => row.Request.Design.Stock).FirstOrDefault(stock => stock is not null);
		// Any layout means the pictures are whole pages; without one, each picture is a single
		// label.
		bool isSheet = a.Layout is not null;

		// Each run is named with its own uid, so a run saved as a PDF never overwrites the one before.
		var document = new ReceiptDocument(runUid,
			localiser.Text(LabelStringKeys.RunName) + " " + runUid.ToString("N"), elements,
			null, ReceiptStyle.Minimal, ReceiptNameMode.Auto)
		{
			IsLabelRun = !isSheet,
			IsSheetRun = isSheet,
			LabelMedia = stock is null
				? null
				: new LabelRunMedia(stock.GapMicrometres, (int)stock.Mark),
		};

		return new LabelRunComposition(document, a.InRun, held, a.Refusal, a.Pages, a.Dropped, a.PackCode);
	}

	/// <summary>
	/// A test sheet for a pre-cut pack: its layout drawn with no labels on it, so every spot
	/// shows where it falls on the page.
	/// </summary>
	public ReceiptDocument ComposeTestSheet(System.Guid runUid, LabelStock pack, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(pack);
		ArgumentNullException.ThrowIfNull(output);
		// Only a pack printed on pre-cut output has fixed spots to show.
		if (!pack.IsPack || output.Kind != LabelRunOutputKind.PreCut)
			throw new System.ArgumentException("A test sheet is for a pre-cut pack.", nameof(pack));

		var layout = LabelSheetPlanner.PreCut(pack, output.StartLabel,
			output.NudgeXMicrometres, output.NudgeYMicrometres);
		// No labels are placed, and the last option asks the renderer to mark every spot.
		var pages = LabelPageRenderer.Render(layout, System.Array.Empty<MonochromeBitmap>(),
			new LabelPageOptions(SheetDotsPerInch, false, true));

		return new ReceiptDocument(runUid, localiser.Text(LabelStringKeys.RunName) + " " + runUid.ToString("N"),
			pages.Select(page => (ReceiptElement)new ReceiptImage(page)).ToList(),
			null, ReceiptStyle.Minimal, ReceiptNameMode.Auto) { IsSheetRun = true };
	}

	/// <summary>One row's picture — the foreground colour is the printed ink.</summary>
	public MonochromeBitmap? RenderOne(DesignedLabelRequest request, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(output);
		int dpi = output.DotsPerInch;
		// These are the same level and weighed checks Analyse applies. Paper suitability is not
		// checked for a single row.
		if (request.Subject.Level is { CanPrint: false } || request.Subject.Weighed is { CanPrint: false })
			return null;
		var solved = Solve(request, dpi);
		return solved.IsOffered && !LevelCodeNotDrawn(request, solved, dpi)
			? Draw(request, solved, dpi, new Dictionary<int, MonochromeBitmap>()) : null;
	}

	/// <summary>
	/// One row's picture as a plan the render thread draws — <c>null</c> wherever
	/// <see cref="RenderOne"/> would draw nothing.
	/// </summary>
	public LabelPicturePlan? PlanOne(DesignedLabelRequest request, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(output);
		int dpi = output.DotsPerInch;
		if (request.Subject.Level is { CanPrint: false } || request.Subject.Weighed is { CanPrint: false })
			return null;
		var solved = Solve(request, dpi);
		return solved.IsOffered && !LevelCodeNotDrawn(request, solved, dpi) ? new LabelPicturePlan(PlanOf(request, solved, dpi, new Dictionary<int, MonochromeBitmap>()), localiser.IsRightToLeft) : null;
	}

	/// <summary>
	/// Page <paramref name="page"/> (0-based) of what <see cref="Compose"/> prints — the same
	/// analysis, so what is shown is never a picture of something that cannot print, and no full
	/// run is ever drawn to find it: only the labels up to this page are rendered.
	/// </summary>
	public MonochromeBitmap? RenderPage(IReadOnlyList<DesignedLabelRequest> requests,
		LabelRunOutput output, int page)
	{
		ArgumentNullException.ThrowIfNull(requests);
		ArgumentNullException.ThrowIfNull(output);
		var a = Analyse(requests, output);
		if (!output.IsSheet || a.Layout is not { } layout || a.Refusal is not null
			|| page < 0 || page >= a.Pages.Sheets)
			return null;

		// This is the index of the first label slot on this page, counting the free spots at the
		// start. For example, 3 free spots, 24 per sheet and page 2 give 3 + 2 × 24 = 51.
		int first = layout.FreeFromStart + page * layout.PerSheet;
		int dpi = output.DotsPerInch;
		var drawn = new Dictionary<SolveKey, MonochromeBitmap>();
		var logos = new Dictionary<int, MonochromeBitmap>();
		var labels = new List<MonochromeBitmap>();
		foreach (var row in a.Printing)
		{
			if (!drawn.TryGetValue(row.Key, out var bitmap))
			{
				bitmap = Draw(row.Request, row.Solved, dpi, logos);
				drawn[row.Key] = bitmap;
			}
			for (int i = 0; i < row.Copies && labels.Count < System.Math.Min(first, a.InRun); i++)
				labels.Add(bitmap);
		}

		var pages = LabelPageRenderer.Render(layout, labels,
			new LabelPageOptions(dpi, layout.Kind == LabelPageKind.PreCut, false));
		return page < pages.Count ? pages[page] : null;
	}

	/// <summary>The candidates behind one line's picture — for the "Why?" screen.</summary>
	public LabelExplanation Explain(DesignedLabelRequest request, LabelRunOutput output)
	{
		ArgumentNullException.ThrowIfNull(output);
		if (request.Design.IsOlderTemplate)
			return new LabelExplanation(null, null, null, null, OlderTemplate: true);

		var solved = Solve(request, output.DotsPerInch);
		var result = solved.Result;
		return new LabelExplanation(result,
			Facts(result.Barcode, result.Template, element => element.IsBarcode),
			Facts(result.Qr, result.Template, element => element.IsQr),
			solved.SkuFix);
	}

	/// <summary>Solves one line under its fields as they stand.</summary>
	private Solved Solve(DesignedLabelRequest request, int dpi)
	{
		// An older one-field template is drawn by the renderer's own fallback: no recipe search,
		// no Why? and no SKU fix, since this line made no explicit choice to speak up about.
		if (request.Design.IsOlderTemplate)
			return new Solved(default, null!, null);

		var design = request.Design;
		var choices = design.Design.Choices;
		var values = LabelFieldResolver.Resolve(request.Subject, localiser, formatter,
			choices.NameMode, design.Design.Format);

		// Level and weighed lines never print the SKU as their code: the barcode goes back to the
		// plain value, and so does a QR code that was set to the SKU.
		bool levelLine = request.Subject.Level is not null;
		bool weighedLine = request.Subject.Weighed is not null;
		// The barcode is forced back to the plain value even when SkuAsBarcode is set. The QR code
		// is changed only if it was set to the SKU.
		if (levelLine || weighedLine)
			choices = choices with
			{
				BarcodeValue = LabelCodeValue.Barcode,
				QrValue = choices.QrValue == LabelCodeValue.Sku ? LabelCodeValue.Barcode : choices.QrValue,
			};
		else if (request.SkuAsBarcode)
			choices = choices with { BarcodeValue = LabelCodeValue.Sku };

		var input = new LabelRecipeInput(design.Design.Format, design.Stock,
			choices, dpi, values, captions, metrics, qr);
		var result = solver(input);

		// No SKU fix is offered when the SKU is already the code, or for level and weighed lines.
		return new Solved(values,
			result,
			request.SkuAsBarcode || levelLine || weighedLine ? null : SkuFixFor(input, result));
	}

	/// <summary>
	/// The code an explanation reports: the one the recipe used, but only when its template
	/// actually carries an element of that kind.
	/// </summary>
	private static LabelCodeUsed? Facts(LabelCodeUsed? code, LabelTemplate? template,
		System.Func<LabelElement, bool> carries)
		=> code is not null && template is not null && template.Elements.Any(carries) ? code : null;

	/// <summary>
	/// The SKU offered in place of a barcode that found no room: the line is solved again with
	/// the SKU as its barcode, and the answer says whether that fits and what it needs.
	/// </summary>
	private LabelSkuFix? SkuFixFor(LabelRecipeInput input, LabelRecipeResult result)
	{
		if (result.Unsuitable is not { Reason: LabelUnsuitableReason.NoBarcodeFits } unsuitable
			|| input.Choices.BarcodeValue == LabelCodeValue.Sku
			|| !input.Values.Text.TryGetValue(LabelFieldKind.Sku, out var sku) || sku.Length == 0)
			return null;

		var retried = solver(input with { Choices = input.Choices with { BarcodeValue = LabelCodeValue.Sku } });
		return retried.IsOffered && retried.Barcode is { } used
			? new LabelSkuFix(sku, true, used.WidthMicrometres, unsuitable.AvailableMicrometres)
			: new LabelSkuFix(sku, false,
				retried.Unsuitable?.RequiredMicrometres ?? unsuitable.RequiredMicrometres,
				retried.Unsuitable?.AvailableMicrometres ?? unsuitable.AvailableMicrometres);
	}

	/// <summary>
	/// One line's drawing plan at <paramref name="dpi"/>: the recipe's template, or an older
	/// line's own template, filled with the line's values and the business logo at the size its
	/// logo element takes (each size fetched once per run, in <paramref name="logos"/>).
	/// </summary>
	private LabelPlan PlanOf(DesignedLabelRequest request, Solved solved, int dpi,
		Dictionary<int, MonochromeBitmap> logos)
	{
		var template = solved.Result?.Template ?? request.Design.Template!;
		var values = solved.Result is null
			? LabelFieldResolver.Resolve(request.Subject, localiser, formatter)
			: solved.Values;
		var logoElement = template.Elements.FirstOrDefault(element => element.Field == LabelFieldKind.BusinessLogo);
		if (logoElement is not null)
		{
			int dots = LabelCanvas.Dots(logoElement.HeightMicrometres, dpi);
			if (!logos.TryGetValue(dots, out var logo) && logoAtDots(dots) is { } fetched)
			{
				logo = fetched;
				logos[dots] = logo;
			}
			values = values with { Logo = logo ?? values.Logo };
		}
		return LabelCanvas.Compose(template, values, dpi, qr);
	}

	/// <summary>Draws one line's tag.</summary>
	private MonochromeBitmap Draw(DesignedLabelRequest request, Solved solved, int dpi,
		Dictionary<int, MonochromeBitmap> logos)
		=> LabelRasteriser.Render(PlanOf(request, solved, dpi, logos), localiser.IsRightToLeft);

	/// <summary>
	/// Every row's fate and what it adds up to — computed once, so a template shared by many
	/// rows is solved only once.
	/// </summary>
	private Analysis Analyse(IReadOnlyList<DesignedLabelRequest> requests, LabelRunOutput output)
	{
		int dpi = output.DotsPerInch;
		var solved = new Dictionary<SolveKey, Solved>();
		var rows = new List<RowState>(requests.Count);

		for (int i = 0; i < requests.Count; i++)
		{
			var request = requests[i];
			var key = KeyOf(request);
			int copies = System.Math.Max(0, request.Copies);

			// A level or weighed line that cannot print is held back under its own reason.
			if (request.Subject.Level is { CanPrint: false })
			{
				// Held rows carry no Solved. Callers must read it null-safely, as Plan does with
				// Solved?.SkuFix.
				rows.Add(new RowState(i, request, key, null!,
					new LabelHeldBack(i, copies, LabelHeldBackReason.LevelUnavailable, null)));
				continue;
			}
			if (request.Subject.Weighed is { CanPrint: false })
			{
				rows.Add(new RowState(i, request, key, null!,
					new LabelHeldBack(i, copies, LabelHeldBackReason.WeighedUnavailable, null)));
				continue;
			}

			// Suitability first: a row that does not suit this run's paper is held back,
			// whatever its picture can do.
			if (!SuitsOutput(request.Design, output))
			{
				rows.Add(new RowState(i, request, key, null!,
					new LabelHeldBack(i, copies, LabelHeldBackReason.WrongPaper, null)));
				continue;
			}
			// The solve is cached by SolveKey, so rows that differ only in copies share one recipe
			// search.
			if (!solved.TryGetValue(key, out var row))
			{
				row = Solve(request, dpi);
				solved[key] = row;
			}

			// A row is held back for an unsuitable format before the level-code check, since that
			// check needs an offered result.
			rows.Add(new RowState(i, request, key, row,
				row.IsOffered
					? (LevelCodeNotDrawn(request, row, dpi)
						? new LabelHeldBack(i, copies, LabelHeldBackReason.LevelCodeNotDrawn, null)
						: null)
					: new LabelHeldBack(i, copies, LabelHeldBackReason.FormatUnsuitable, row.Result.Unsuitable)));
		}

		var fits = rows.Where(row => row.Fits && row.Copies > 0).ToList();

		// Papers: the rows that print decide the paper; when none print, the first row that is
		// not on the wrong paper still shows what the run would lay out.
		LabelRunRefusal? refusal = null;
		LabelPageLayout? layout = null;
		string packCode = string.Empty;
		var plainOptions = new List<LabelPlainOption>();
		var printing = fits.Count > 0
			? fits
			: rows.Where(row => row.Held?.Reason != LabelHeldBackReason.WrongPaper).Take(1).ToList();

		// Rows are grouped by outside size. On a pre-cut run the pack code is part of the key too,
		// so two packs of the same size still count as mixed papers.
		var papers = printing.GroupBy(row => PaperOf(row.Request.Design, output)).ToList();
		var mixed = papers.Select(group => new LabelPaperSize(group.First().Request.Design.Stock?.Code ?? string.Empty,
				group.First().Request.Design.WidthMicrometres,
				group.First().Request.Design.HeightMicrometres)).ToList();
		// More than one paper in the printing rows refuses the whole run, and no layout is
		// planned.
		if (mixed.Count > 1)
			refusal = new LabelRunRefusal(LabelRunRefusalKind.MixedPapers, mixed);
		else if (output.IsSheet && printing.Count > 0)
		{
			var design = printing[0].Request.Design;
			if (output.Kind == LabelRunOutputKind.PreCut)
			{
				layout = TalroVia.Application.Printing.LabelSheetPlanner.PreCut(design.Stock,
					output.StartLabel, output.NudgeXMicrometres, output.NudgeYMicrometres);
				// The pack's code names the page, whichever lines the run's copies hold.
				packCode = design.Stock.Code;
			}
			else
			{
				// A plain sheet uses a fixed 5000 µm margin. Its corner radius falls back to 1500
				// µm when the design has no stock.
				layout = TalroVia.Application.Printing.LabelSheetPlanner.Plain(design.WidthMicrometres,
					design.HeightMicrometres, output.Cut, 5000,
					design.Stock?.CornerMicrometres ?? 1500);
				plainOptions = PlainOptions(design, layout);
			}
			// A label that fits no page refuses the run. The layout is still returned with it so
			// the refusal can name why.
			if (!layout.Fits)
				refusal = new LabelRunRefusal(LabelRunRefusalKind.LabelFitsNoPage,
					System.Array.Empty<LabelPaperSize>(), layout.Refusal);
		}

		// A refused run prints nothing; copies beyond the cap are dropped.
		int inRun = fits.Sum(row => row.Copies);
		// Copies past 500 are dropped rather than printed. For example, 620 copies in the run give
		// 500 in the run and 120 dropped. A refused run counts neither, so both stay 0.
		int floats = refusal is null ? System.Math.Min(inRun, 500) : 0;
		int dropped = refusal is null ? inRun - floats : 0;
		// With no layout or a refused run there are no sheets. The start label is kept for pre-cut
		// output and is 1 otherwise.
		var pages = layout is null || refusal is not null
			? new LabelRunPages(0, output.Kind == LabelRunOutputKind.PreCut ? output.StartLabel : 1)
			: TalroVia.Application.Printing.LabelSheetPlanner.Pages(layout, floats);

		return new Analysis(rows, fits, refusal, layout, pages, plainOptions, floats, dropped, packCode);
	}

	/// <summary>
	/// True when a level line asks for a code its picture does not carry — a fixed code on its
	/// template, bars that cannot be drawn, or a format whose code the solver could not place.
	/// Such a line is held back rather than printed without its code.
	/// </summary>
	private static bool LevelCodeNotDrawn(DesignedLabelRequest request, Solved solved, int dpi)
	{
		if (request.Subject.Level is null) return false;
		var template = request.Design.Template;
		if (template is not null)
		{
			foreach (var element in template.Elements.Where(element => element.IsBarcode || element.IsQr))
			{
				// A level line cannot print a fixed code, because the level's own code would never
				// appear on it.
				if (element.CodeSource == LabelCodeSource.Text) return true;
				if (element.IsBarcode && element.CodeSource == LabelCodeSource.Barcode
					&& !LabelCanvas.DrawsBars(element, request.Subject.Barcode, dpi))
					return true;
			}
			return false;
		}
		var format = LabelFormatCatalogue.Of(request.Design.Design.Format);
		// Without a template, the format decides which code must have been placed by the solver.
		return format.IsQrFormat ? solved.Result?.Qr is null : format.HasBarcode && solved.Result?.Barcode is null;
	}

	private static SolveKey KeyOf(DesignedLabelRequest request)
		=> new(request.Design.Uid, request.Design.Revision, request.Subject.Product.Uid,
			request.Subject.Barcode, request.Subject.Batch?.Uid ?? System.Guid.Empty,
			request.SkuAsBarcode, request.Subject.Level, request.Subject.Promotion, request.Subject.Weighed);

	/// <summary>Whether a design's stock suits what this run prints on.</summary>
	private static bool SuitsOutput(LabelRunDesign design, LabelRunOutput output) => output.Kind switch
	{
		LabelRunOutputKind.Roll => !design.IsPack,
		LabelRunOutputKind.PreCut => design.IsPack,
		_ => true, // plain sheets carry pack and roll lines alike
	};

	/// <summary>A row's paper by its outside measurements — plus its pack on a pre-cut sheet.</summary>
	private static Paper PaperOf(LabelRunDesign design, LabelRunOutput output)
		=> new(design.WidthMicrometres, design.HeightMicrometres,
			output.Kind == LabelRunOutputKind.PreCut ? design.Stock.Code : string.Empty);

	/// <summary>The two orientations for a plain sheet, with how many labels each fits across and down.</summary>
	private static List<LabelPlainOption> PlainOptions(LabelRunDesign design, LabelPageLayout chosen)
	{
		(int margin, int gap) = (chosen.MarginMicrometres, chosen.GapMicrometres);
		// Each orientation counts how many labels fit across and down a 210 by 297 mm page. The
		// gap is added once to the room because n labels need only n − 1 gaps. For example, with a
		// margin of 5000, a gap of 3000 and a width of 50000: (210000 − 10000 + 3000) / 53000 = 3
		// across. Max(0, …) keeps a label wider than the page at 0 instead of a negative count.
		var (uw, uh) = Fits(design.WidthMicrometres, design.HeightMicrometres);
		var (tw, th) = Fits(design.HeightMicrometres, design.WidthMicrometres);
		return
		[
			new LabelPlainOption(LabelPageOrientation.Upright, chosen.UprightCount, uw, uh,
				IsBest: chosen.Orientation == LabelPageOrientation.Upright),
			new LabelPlainOption(LabelPageOrientation.Turned, chosen.TurnedCount, tw, th,
				IsBest: chosen.Orientation == LabelPageOrientation.Turned),
		];

		(int Width, int Height) Fits(int width, int height) => (
			System.Math.Max(0, (210000 - 2 * margin + gap) / (width + gap)),
			System.Math.Max(0, (297000 - 2 * margin + gap) / (height + gap)));
	}
}
