using TalroVia.Application.Printing;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The warranty cover a receipt line carries on paper: the sentences a sold
/// warranty prints under the item.
/// <para>
/// A sale prints what was sold. On reprint the cover is read back from the
/// finalized document by <see cref="SoldWith"/>, so every reprint shows the
/// sentences the customer was given on the sale day.</para>
/// <para><see cref="Lines"/> builds the sentences both layouts print.</para>
/// </summary>
internal static class WarrantyOnPaper
{
    /// <summary>
    /// The cover a receipt carries for line <paramref name="lineIndex"/>, read
    /// through the styling's warranty lookup when there is one.
    /// </summary>
    internal static SoldWarranty SoldWith(ReceiptStyling? styling, FinalisedDocumentReceipt document, FinalisedReceiptLine line, int lineIndex)
        => SoldWith(styling?.WarrantyOf, document, line, lineIndex);

    /// <summary>
    /// The cover a receipt carries for line <paramref name="lineIndex"/>: read back
    /// from the document's pinned covers when <paramref name="read"/> is given,
    /// otherwise built from the legacy warranty months the line carries.
    /// </summary>
    internal static SoldWarranty SoldWith(
        Func<Guid, IReadOnlyDictionary<int, SoldWarranty>?>? read,
        FinalisedDocumentReceipt document,
        FinalisedReceiptLine line,
        int lineIndex)
    {
        // With a lookup, the legacy months on the line are never consulted, even when the document
        // has no pinned cover for this line.
        if (read is not null)
        {
            // A line missing from the pinned covers prints no warranty at all, so a reprint never
            // invents a cover the sale did not record.
            return read(document.DocumentUid) is { } covers && covers.TryGetValue(lineIndex, out var sold) ? sold : SoldWarranty.None;
        }

        // No pinned covers: fall back on the legacy months the line carries.
        return new SoldWarranty(WarrantyCopy.FromLegacyMonths(document.BusinessDay, line.WarrantyMonths), string.Empty);
    }

    /// <summary>
    /// The warranty sentences on paper, localised: one sentence per cover that has
    /// an end date, followed by the business's own terms when there are any.
    /// </summary>
    internal static List<string> Lines(SoldWarranty sold, ILocaliser localiser, IValueFormatter formatter)
    {
        // An empty list means nothing prints, and the caller can skip the warranty block.
        var lines = new List<string>();

        // Covers print in the order the sold warranty holds them.
        foreach (var cover in sold.Covers)
        {
            // A cover without an end date prints nothing of its own.
            if (cover.EndsOn is not { } ends)
            {
                continue;
            }

            // Ordinal keys match the placeholder names exactly; "name" and "date" are the only
            // values a sentence can use.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = WarrantyCoverNames.Of(localiser, cover.Name),
                ["date"] = formatter.BusinessDate(ends)
            };

            // Carried covers and legacy covers keep their own sentences; every
            // other cover is worded by its unit.
            lines.Add(cover.IsCarried
                ? localiser.Text(WarrantyStringKeys.CoverCarried, values)
                : cover.IsLegacy
                    ? localiser.Plural(ReceiptDesignPrintingKeys.Warranty, cover.Length, values)
                    : localiser.Plural(CoverKeyOf(cover.Unit), cover.Length, values));
        }

        // Terms print only under at least one cover sentence, so a sale whose covers all lack end
        // dates shows no stray terms; blank or whitespace-only terms are dropped.
        if (lines.Count > 0 && sold.Terms.Trim().Length > 0)
        {
            lines.Add(sold.Terms.Trim());
        }

        return lines;
    }

    /// <summary>
    /// The sentence key for a cover's unit, pluralised by the cover's length.
    /// </summary>
    private static ResourceKey CoverKeyOf(WarrantyUnit unit) => unit switch
    {
        WarrantyUnit.Day => WarrantyStringKeys.CoverDays,
        WarrantyUnit.Month => WarrantyStringKeys.CoverMonths,
        _ => WarrantyStringKeys.CoverYears
    };
}
