using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Builds a printable label template from a format's recipe: the rows are laid out, the
/// lowest-priority rows given up or one row degraded until the layout fits, and what was left
/// out, and why, is reported beside the template.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.PrintedLabels)]
public static class LabelRecipes
{
    public static LabelRecipeResult Build(LabelRecipeInput input)
    {
        // Every part that the context and the search read is checked first, so a missing piece
        // fails here and not partway through a layout.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Stock);
        ArgumentNullException.ThrowIfNull(input.Choices);
        ArgumentNullException.ThrowIfNull(input.Captions);
        ArgumentNullException.ThrowIfNull(input.Metrics);
        ArgumentNullException.ThrowIfNull(input.Qr);
        ArgumentNullException.ThrowIfNull(input.Values.Text);
        ArgumentOutOfRangeException.ThrowIfLessThan(input.DotsPerInch, 1);

        var spec = RecipeFormats.For(input.Format);
        var info = spec.Info;
        var stock = input.Stock;

        // Paper smaller than the format needs is refused outright, without arranging.
        if (stock.WidthMicrometres < info.MinimumWidthMicrometres ||
            stock.HeightMicrometres < info.MinimumHeightMicrometres)
        {
            // A refusal carries no template, left-outs or notes. Only the reason and its figures
            // are returned.
            return Refuse(new LabelUnsuitable(
                LabelUnsuitableReason.PaperTooSmall,
                info.MinimumWidthMicrometres,
                stock.WidthMicrometres,
                info.MinimumWidthMicrometres,
                info.MinimumHeightMicrometres,
                LabelCodeType.Auto));
        }

        var context = new RecipeContext(input);
        var inclusion = new RecipeInclusion(input.Choices.Shown, info);
        var rows = spec.Rows(context, inclusion);

        // A shop line is free text the owner added themselves; it joins the recipe as a row of
        // its own, at a low priority.
        if (context.Line.Length > 0)
        {
            // Priority 24 takes part in the same ordering as the format's rows. The search gives
            // up lower numbers first.
            rows.Add(new TextRecipeRow(LabelLeftOutKind.Line, 24, RecipeTextSize.Small,
                new[] { LabelFieldKind.CustomLine }));
        }

        // A QR asked for on a format that has neither a barcode nor a QR of its own is noted
        // rather than printed.
        var leftOut = new List<LabelLeftOut>();
        var notes = new List<LabelNote>();
        var qrOn = input.Choices.QrOn;
        // This is the format-level case. A format that has a barcode but lacks its value gets the
        // same note from PrepareBarcode instead.
        if (qrOn && !info.HasBarcode && !info.IsQrFormat)
        {
            notes.Add(LabelNote.QrNeedsABarcode);
        }

        LabelUnsuitable? unsuitable = null;
        if (info.IsQrFormat)
        {
            // These steps may remove the code rows from rows, so they must run before the search
            // copies the list.
            unsuitable = PrepareQrFormat(context, rows, notes);
        }
        else if (info.HasBarcode)
        {
            unsuitable = PrepareBarcode(context, rows, leftOut, notes, qrOn);
        }

        if (unsuitable is not null)
        {
            return Refuse(unsuitable);
        }

        // Rows are given up first; only when that fails is one row degraded.
        var (layout, degradationLost) = Search(context, spec, rows);
        // When the plain search fails, its left-outs are discarded. Only the degraded search's
        // left-outs are reported, since those rows really were left out.
        if (layout is null)
        {
            (layout, degradationLost) = SearchDegraded(context, spec, rows);
        }

        if (layout is null)
        {
            // No further figures are given for this refusal, so every number in it is zero.
            return Refuse(new LabelUnsuitable(LabelUnsuitableReason.NoRoomAtSixPoints, 0, 0, 0, 0, LabelCodeType.Auto));
        }

        leftOut.AddRange(degradationLost);
        return Finish(context, spec, layout, leftOut, notes);
    }

    // --- The search -------------------------------------------------------------------------

    /// <summary>Solves the layout, giving up the lowest-priority droppable row that is not empty
    /// each time it does not fit.</summary>
    private static (RecipeLayout? Layout, List<LabelLeftOut> LeftOut) Search(
        RecipeContext context, RecipeSpec spec, IReadOnlyList<RecipeRow> rows)
    {
        // The search works on a copy, so the caller's list, which later degraded trials start
        // from, is never shortened.
        var block = rows.ToList();
        var leftOut = new List<LabelLeftOut>();
        while (true)
        {
            var layout = RecipeComposer.Solve(context, block, spec);
            if (layout is not null)
            {
                return (layout, leftOut);
            }

            // The lowest-priority row that may still be given up.
            var dropped = block
                .Where(row => row.IsDroppable && !row.IsEmpty(context))
                .OrderBy(row => row.Priority)
                .FirstOrDefault();
            if (dropped is null)
            {
                return (null, leftOut);
            }

            // Each dropped row reports only the kinds it actually carried, so a row that was
            // wanted but had no value is not reported as lacking room.
            foreach (var kind in dropped.Carries(context))
            {
                leftOut.Add(new LabelLeftOut(kind, LabelLeftOutReason.NoRoom));
            }

            block.Remove(dropped);
        }
    }

    /// <summary>Tries each degradation rung of the first degradable row in turn, running the
    /// dropped-row search under each, and keeps the first that fits.</summary>
    private static (RecipeLayout? Layout, List<LabelLeftOut> LeftOut) SearchDegraded(
        RecipeContext context, RecipeSpec spec, List<RecipeRow> rows)
    {
        // Only the first degradable row in recipe order is ever degraded. Later ones are never
        // tried, even if this one's rungs all fail.
        var index = rows.FindIndex(row => row.Rungs(context) > 0);
        if (index < 0)
        {
            return (null, new List<LabelLeftOut>());
        }

        var row = rows[index];
        var rungs = row.Rungs(context);
        // Rungs are tried from 1 up, so the first and mildest rung that fits is kept, along with
        // whatever rows its search had to drop.
        for (var rung = 1; rung <= rungs; rung++)
        {
            var trial = row.Degraded(rung);
            var candidate = rows.ToList();
            candidate[index] = trial;
            var (layout, leftOut) = Search(context, spec, candidate);
            if (layout is not null)
            {
                // Declared rather than inferred, so a newly added row cannot silently mistake a
                // clean cut for a shortening (and falsely warn that its numbers were changed).
                foreach (var kind in trial.ForgoneWhenDegraded(context))
                {
                    leftOut.Add(new LabelLeftOut(kind, LabelLeftOutReason.NoRoom));
                }

                return (layout, leftOut);
            }
        }

        return (null, new List<LabelLeftOut>());
    }

    private static LabelRecipeResult Refuse(LabelUnsuitable unsuitable) =>
        new(null, unsuitable, Array.Empty<LabelLeftOut>(), Array.Empty<LabelNote>(), null, null);

    // --- QR and barcode preparation, before the search ---------------------------------------

    private static LabelUnsuitable? PrepareQrFormat(
        RecipeContext context, List<RecipeRow> rows, List<LabelNote> notes)
    {
        var symbol = QrMainRecipeRow.Symbol(context);
        if (symbol is null)
        {
            // Without a QR value the QR format is still printed, just without any code rows.
            rows.RemoveAll(row => row.IsCode);
            notes.Add(LabelNote.QrSourceEmpty);
            return null;
        }

        // The label exists for the code: if no square the footprint allows can hold it, the
        // label is refused.
        if (QrMainRecipeRow.Side(context, symbol, context.InnerWidth, context.InnerHeight) is not null)
        {
            return null;
        }

        return new LabelUnsuitable(
            LabelUnsuitableReason.QrTooLarge,
            QrMainRecipeRow.Least(context, symbol),
            Math.Min(context.InnerWidth, context.InnerHeight),
            0, 0, LabelCodeType.Auto);
    }

    private static LabelUnsuitable? PrepareBarcode(
        RecipeContext context, List<RecipeRow> rows, List<LabelLeftOut> leftOut, List<LabelNote> notes, bool qrOn)
    {
        var barcode = context.CodeValue(context.Input.Choices.BarcodeValue);
        var choice = barcode.Length == 0
            ? null
            : LabelCodes.Choose(barcode, LabelCodeType.Auto, context.InnerWidth, context.Dpi);
        if (choice is null)
        {
            // A missing or unencodable barcode removes the code rows instead of refusing the
            // label. The label prints without one.
            rows.RemoveAll(row => row.IsCode);
            leftOut.Add(new LabelLeftOut(LabelLeftOutKind.Barcode, LabelLeftOutReason.NoValue));
            if (qrOn)
            {
                notes.Add(LabelNote.QrNeedsABarcode);
            }

            return null;
        }

        if (!choice.Fit.Fits)
        {
            return new LabelUnsuitable(
                LabelUnsuitableReason.NoBarcodeFits, choice.Fit.RequiredMicrometres,
                context.InnerWidth, 0, 0, choice.Type);
        }

        return null;
    }

    // --- The result -------------------------------------------------------------------------

    private static LabelRecipeResult Finish(
        RecipeContext context, RecipeSpec spec, RecipeLayout layout,
        List<LabelLeftOut> leftOut, List<LabelNote> notes)
    {
        var info = spec.Info;

        // The code symbol that is printed, and why a wanted QR beside it was not.
        LabelCodeUsed? barcodeUsed = null;
        LabelCodeUsed? qrUsed = null;
        if (layout.Code is { } code)
        {
            barcodeUsed = new LabelCodeUsed(code.Choice.Type, context.CodeValue(context.Input.Choices.BarcodeValue),
                code.Choice.Fit.RequiredMicrometres, code.Choice.Fit.ModuleDots);
            if (context.Input.Choices.QrOn && !code.QrUsed)
            {
                // The reason is picked in order: nothing to encode, then a symbol too big to
                // shrink, otherwise there was simply no room.
                LabelLeftOutReason why = !code.QrWanted
                    ? LabelLeftOutReason.NoValue
                    : code.QrTooBig
                        ? LabelLeftOutReason.QrTooLarge
                        : LabelLeftOutReason.NoRoom;
                leftOut.Add(new LabelLeftOut(LabelLeftOutKind.Qr, why));
            }
        }

        // A drawn QR is reported with its own value, width and module size.
        var drawnQr = layout.Elements.FirstOrDefault(element => element.Field == LabelFieldKind.Qr);
        if (drawnQr is not null)
        {
            // The QR is measured again from its value at the module size the layout drew, so the
            // reported module size matches what was placed.
            var symbol = context.Matrix(context.QrValue());
            if (symbol is not null)
            {
                var fit = LabelCodes.QrFit(symbol, context.Dpi, drawnQr.ModuleDots, 0);
                qrUsed = new LabelCodeUsed(LabelCodeType.Qr, context.QrValue(), drawnQr.Width, fit.ModuleDots);
            }
        }

        // A shown line whose value does not exist is silence, not an error — and is reported the
        // way every other label reports its blank cells.
        AddNoValue(context, new RecipeInclusion(context.Input.Choices.Shown, info), leftOut);

        if (layout.Elements.Any(element => element.Field == LabelFieldKind.ShortName))
        {
            notes.Add(LabelNote.ShortNameUsed);
        }

        var elements = new List<LabelElement>();
        foreach (var element in layout.Elements)
        {
            // The index is the element's position in layout order, so indices run from 0 with no
            // gaps.
            elements.Add(new LabelElement(
                elements.Count,
                element.Field,
                element.X,
                element.Y,
                element.Width,
                element.Height,
                element.PointSizeHundredths,
                element.Alignment,
                Bold: element.Bold,
                CustomText: element.CustomText,
                Inverse: element.Inverse,
                Strike: element.Strike,
                CodeSource: element.CodeSource,
                CodeType: element.CodeType,
                ModuleDots: element.ModuleDots));
        }

        var template = new LabelTemplate(
            Guid.Empty,
            info.Format.ToString(),
            info.IsShelfEdge ? LabelTemplateKind.ShelfEdge : LabelTemplateKind.Product,
            elements)
        {
            WidthMicrometres = context.Width,
            HeightMicrometres = context.Height,
            MarginLeftMicrometres = context.Pad,
            MarginTopMicrometres = context.Pad,
            MarginRightMicrometres = context.Pad,
            MarginBottomMicrometres = context.Pad,
            GapMicrometres = context.Stock.GapMicrometres,
            Mark = context.Stock.Mark,
            LabelsAcross = context.Stock.LabelsAcross,
        };

        return new LabelRecipeResult(template, null, leftOut, notes, barcodeUsed, qrUsed);
    }

    private static void AddNoValue(RecipeContext context, RecipeInclusion inclusion, List<LabelLeftOut> leftOut)
    {
        // Fields that were not chosen, or that have a value, are skipped. The report covers only
        // shown fields that are blank.
        foreach (LabelShownField field in Enum.GetValues<LabelShownField>())
        {
            if (!inclusion[field] || HasValue(context, field))
            {
                continue;
            }

            var kind = field switch
            {
                LabelShownField.Size => LabelLeftOutKind.Size,
                LabelShownField.PromoPrice => LabelLeftOutKind.PromoPrice,
                LabelShownField.PromoOff => LabelLeftOutKind.PromoOff,
                LabelShownField.PromoUntil => LabelLeftOutKind.PromoUntil,
                LabelShownField.Imei => LabelLeftOutKind.Imei,
                LabelShownField.Serial => LabelLeftOutKind.Serial,
                LabelShownField.DeviceFacts => LabelLeftOutKind.DeviceFacts,
                LabelShownField.NetWeight => LabelLeftOutKind.NetWeight,
                LabelShownField.PricePerKg => LabelLeftOutKind.PricePerKg,
                LabelShownField.PackedOn => LabelLeftOutKind.PackedOn,
                LabelShownField.BestBefore => LabelLeftOutKind.BestBefore,
                _ => (LabelLeftOutKind)field,
            };
            leftOut.Add(new LabelLeftOut(kind, LabelLeftOutReason.NoValue));
        }
    }

    /// <summary>Whether the owner's show list is backed by anything to print, field by field.</summary>
    private static bool HasValue(RecipeContext context, LabelShownField field) => field switch
    {
        LabelShownField.Name => context.Has(LabelFieldKind.ProductName) || context.Has(LabelFieldKind.ShortName),
        LabelShownField.Price => context.Has(LabelFieldKind.SellingPrice),
        LabelShownField.Mrp => context.Has(LabelFieldKind.MaximumRetailPrice),
        LabelShownField.ShopName => context.Has(LabelFieldKind.BusinessName),
        LabelShownField.Logo => context.HasLogo,
        LabelShownField.Sku => context.Has(LabelFieldKind.Sku),
        LabelShownField.Variant => context.Has(LabelFieldKind.VariantAttributes),
        LabelShownField.Batch => context.Has(LabelFieldKind.Batch),
        LabelShownField.Expiry => context.Has(LabelFieldKind.ExpiryDate),
        LabelShownField.Manufactured => context.Has(LabelFieldKind.ManufactureDate),
        LabelShownField.Unit => context.Has(LabelFieldKind.Unit),
        LabelShownField.Brand => context.Has(LabelFieldKind.Brand),
        LabelShownField.Category => context.Has(LabelFieldKind.Category),
        LabelShownField.Warranty => context.Has(LabelFieldKind.Warranty),
        LabelShownField.GenericName => context.Has(LabelFieldKind.GenericName),
        LabelShownField.ShopPhone => context.Has(LabelFieldKind.ShopPhone),
        LabelShownField.Size => context.Has(LabelFieldKind.SizeCode) || context.Has(LabelFieldKind.SizeName),
        LabelShownField.PromoPrice => context.Has(LabelFieldKind.PromotionPrice),
        LabelShownField.PromoOff => context.Has(LabelFieldKind.PromotionOff),
        LabelShownField.PromoUntil => context.Has(LabelFieldKind.PromotionUntil),
        LabelShownField.Imei => context.Has(LabelFieldKind.DeviceImei),
        LabelShownField.Serial => context.Has(LabelFieldKind.DeviceSerial),
        LabelShownField.DeviceFacts => context.Has(LabelFieldKind.DeviceFacts),
        LabelShownField.NetWeight => context.Has(LabelFieldKind.Weight),
        LabelShownField.PricePerKg => context.Has(LabelFieldKind.PricePerKg),
        LabelShownField.PackedOn => context.Has(LabelFieldKind.PackedDate),
        LabelShownField.BestBefore => context.Has(LabelFieldKind.BestBefore),
        _ => true,
    };
}
