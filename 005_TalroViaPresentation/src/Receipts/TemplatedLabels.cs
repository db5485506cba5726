/*
 * Turns label requests into a printable document: each request's subject is resolved into field
 * values, laid out on its template at the printer's dots per inch and rasterised to a monochrome
 * bitmap, which is then repeated once per copy. Bitmaps are cached for the run, so a subject
 * repeated across requests is rendered only once. A run stops adding images at the cap, and on
 * sheet stock the label images are tiled onto A4 pages instead of going out one per label.
 * RenderOne and PlanOne follow the same resolve-and-compose path for a single label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.StockOperations)]
public readonly record struct TemplatedLabelRequest(LabelSubject Subject, LabelTemplate Template, int Copies);

[EditionFeature(Feature.StockOperations)]
public static class TemplatedLabelComposer
{
    private const int MaximumLabelsPerRun = 500;

    public static ReceiptDocument? Compose(ILocaliser localiser, IValueFormatter formatter, Guid runUid, IReadOnlyList<TemplatedLabelRequest> requests, int dotsPerInch,
        bool rightToLeft = false, bool onSheetStock = false)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotsPerInch, 1);

        var elements = new List<ReceiptElement>();
        var printed = 0;
        // The key includes the template revision, so an edited template is never served from an
        // earlier render; a subject with no batch uses Guid.Empty, so all unbatched renders of a
        // product and barcode share one entry.
        var rastered = new Dictionary<(Guid Template, int Revision, Guid Product, string Barcode, Guid Batch), MonochromeBitmap>();
        foreach (var request in requests)
        {
            // Once the cap is reached, every later request is skipped here, though the loop still
            // walks the rest of the list.
            if (request.Copies <= 0 || printed >= MaximumLabelsPerRun)
            {
                continue;
            }
            var key = (request.Template.Uid, request.Template.Revision, request.Subject.Product.Uid, request.Subject.Barcode, request.Subject.Batch?.Uid ?? Guid.Empty);
            if (!rastered.TryGetValue(key, out var bitmap))
            {
                var values = LabelFieldResolver.Resolve(request.Subject, localiser, formatter);
                bitmap = LabelRasteriser.Render(LabelCanvas.Compose(request.Template, values, dotsPerInch), rightToLeft);
                rastered[key] = bitmap;
            }
            // The cap is checked per copy, so a request for 30 copies arriving when 480 are
            // printed adds only 20.
            for (var copy = 0; copy < request.Copies && printed < MaximumLabelsPerRun; copy++, printed++)
            {
                elements.Add(new ReceiptImage(bitmap));
            }
        }
        // An empty list, or one where every request asks for zero copies, gives null rather than
        // an empty document.
        if (printed == 0)
        {
            return null;
        }
        if (onSheetStock)
        {
            elements = Sheets(elements, requests, dotsPerInch);
            if (elements.Count == 0)
            {
                return null;
            }
        }
        return new ReceiptDocument(runUid, localiser.Text(LabelStringKeys.RunName), elements)
        {
            IsLabelRun = !onSheetStock,
            IsSheetRun = onSheetStock,
        };
    }

    /// <summary>The labels tiled across A4 sheets.</summary>
    private static List<ReceiptElement> Sheets(List<ReceiptElement> labels, IReadOnlyList<TemplatedLabelRequest> requests, int dotsPerInch)
    {
        // The grid comes from the first request's template alone; 210000 by 297000 matches A4's
        // 210 by 297 mm in thousandths.
        var grid = LabelSheet.Fit(requests[0].Template, 210000, 297000, 5000);
        var pages = new List<MonochromeBitmap>();
        // The cast holds because Compose adds only ReceiptImage elements before calling this.
        pages.AddRange(labels.Cast<ReceiptImage>().Select(image => image.Bitmap));
        return LabelSheet.Tile(pages, grid, dotsPerInch).Select(sheet => (ReceiptElement)new ReceiptImage(sheet)).ToList();
    }

    public static MonochromeBitmap RenderOne(LabelSubject subject, LabelTemplate design, ILocaliser localiser, IValueFormatter formatter, int dotsPerInch, bool rightToLeft = false)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        return LabelRasteriser.Render(PlanOne(subject, design, localiser, formatter, dotsPerInch), rightToLeft);
    }

    /// <summary>The positioned plan of one label, before the rasteriser reads it.</summary>
    public static LabelPlan PlanOne(LabelSubject subject, LabelTemplate design, ILocaliser localiser, IValueFormatter formatter, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        var values = LabelFieldResolver.Resolve(subject, localiser, formatter);
        return LabelCanvas.Compose(design, values, dotsPerInch);
    }
}
