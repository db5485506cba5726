/*
 * Turns a product's serial list into a serial stock slice for the products page. Reader checks its
 * dependencies once and returns an async delegate. Each call fetches one page of serials and
 * builds a localised summary from the page's in-stock, sold and to-check counts. It maps each row
 * through Row into state text, tone and formatted dates, and yields null when the operation is not
 * executed or returns no page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// **Item serial numbers.** Lists the serially tracked units of a product: what is 
/// **in stock**, what is **sold**, what is to be checked and what is written off.
/// </summary>
[EditionFeature(Feature.SerialTracking)]
public static class ProductSerialSlice
{
    /// <summary>
    /// Page size sent with every list request made by the reader.
    /// </summary>
    private const int Shown = 50;

    /// <summary>Builds the serial reader for <paramref name="list"/>, formatting with the 
    /// formatter returned by <paramref name="formatter"/>.</summary>
    public static Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>> Reader(
        ViewSerialListOperation list, ILocaliser localiser, Func<IValueFormatter> formatter)
    {
        // Arguments are checked when the reader is built, so a missing dependency fails at wiring
        // time rather than when the first product is opened.
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        return async (productUid, actor, cancellationToken) =>
        {
            var outcome = await list.InvokeAsync(
                actor, new SerialListRequest { ProductUid = productUid, PageSize = Shown }, cancellationToken)
                .ConfigureAwait(true);
            // Any verdict other than Executed, or an absent result, returns null, and the
            // formatter factory is then never called.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } page) return null;
            var format = formatter();
            var summary = localiser.Text(
                ProductsPageStringKeys.SliceSerialArithmetic, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["in_stock"] = format.Count(page.Counts.InStock),
                    ["sold"] = format.Count(page.Counts.Sold),
                    ["to_check"] = format.Count(page.Counts.ToCheck),
                });
            var rows = new List<ProductSerialRow>();
            rows.AddRange(page.Rows.Select(row => Row(row, localiser, format)));
            // A serial slice carries no ordinary stock rows, only the serial rows.
            return new ProductStockSlice(
                ProductSliceKind.Serial, summary, Array.Empty<ProductSliceRow>(), false,
                rows.AsReadOnly());
        };
    }

    private static ProductSerialRow Row(SerialListRow row, ILocaliser localiser, IValueFormatter formatter)
    {
        // Any state besides the three named ones, written-off included, falls to the written-off
        // text with Danger tone.
        var (stateKey, stateTone) = row.State switch
        {
            SerialState.InStock => (ProductsPageStringKeys.SerialInStock, StatusTone.Positive),
            SerialState.Sold => (ProductsPageStringKeys.SerialSold, StatusTone.Neutral),
            SerialState.ToCheck => (ProductsPageStringKeys.SerialToCheck, StatusTone.Warn),
            _ => (ProductsPageStringKeys.SerialWrittenOff, StatusTone.Danger),
        };
        var noValue = localiser.Text(ProductsPageStringKeys.SerialNoValue);
        // The sold cell needs both a sold date and a non-empty number: a date with an empty number
        // still shows the no-value text, as does a missing warranty end.
        return new(
            row.SerialNo, localiser.Text(stateKey), stateTone,
            formatter.DateAndTime(row.ReceivedAt),
            row.SoldOn is { } sold && row.SoldNumber.Length > 0
                ? localiser.Text(ProductsPageStringKeys.SerialSoldOn, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = row.SoldNumber,
                    ["date"] = formatter.BusinessDate(sold),
                })
                : noValue,
            row.WarrantyEndsOn is { } warranty
                ? formatter.BusinessDate(warranty)
                : noValue,
            row.SerialUid);
    }
}
