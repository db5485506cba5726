using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Batches slice of an opened product, built from the expiry read model.
///
/// Stock is held per batch, not per product, so the rows are batches: the
/// number they print, the date they run out, where the stock sits, how much,
/// and whether they are fresh, coming due or past saying so. A batch with no
/// date is said to have none.
/// </summary>
[EditionFeature(Feature.Expiry)]
public static class ProductBatchSlice
{
    /// <summary>The one page of batches the slice reads.</summary>
    const int PageSize = 200;

    /// <summary>
    /// Reads one page of the product's batches, soonest expiry first. Serials
    /// are not read here.
    /// </summary>
    public static Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>> Reader(
        ViewExpiryListOperation list,
        ILocaliser localiser,
        Func<IValueFormatter> formatter)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        return async (productUid, actor, cancellationToken) =>
        {
            var outcome = await list.InvokeAsync(
                    actor,
                    new ExpiryListRequest
                    {
                        ProductUid = productUid,
                        Filter = ExpiryListFilter.All,
                        // Soonest first.
                        Order = ExpiryListOrder.ByExpiry,
                        PageSize = PageSize,
                    },
                    cancellationToken)
                .ConfigureAwait(true);

            // A refused read and a product without batches both give null, so the slice is never
            // built from zero rows.
            if (outcome.Verdict != GuardVerdict.Executed
                || outcome.Result?.Rows is not { Count: > 0 } rows)
            {
                return null;
            }

            return Build(outcome.Result.Rows, localiser, formatter());
        };
    }

    static ProductStockSlice Build(
        IReadOnlyList<ExpiryListRow> rows,
        ILocaliser localiser,
        IValueFormatter formatter)
    {
        // Rows are labelled by batch number only when some batch carries one;
        // otherwise they are labelled by date.
        var numbered = rows.Any(row => row.BatchNo.Length > 0);

        // This is a zero in the same quantity type as the rows, without naming its constructor. It
        // is safe because rows always has at least one entry.
        var total = rows[0].Quantity - rows[0].Quantity;
        var expired = total;
        foreach (var row in rows)
        {
            total += row.Quantity;
            if (row.IsExpired)
            {
                expired += row.Quantity;
            }
        }

        // The sellable/expired split appears only for numbered batches that have some expired
        // stock. Otherwise the total is shown as a sum of the parts, for example 12 + 5 + 3.
        var arithmetic = numbered && !expired.IsZero
            ? localiser.Text(
                ProductsPageStringKeys.SliceBatchArithmetic,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["total"] = formatter.Quantity(total),
                    ["sellable"] = formatter.QuantityPlain(total - expired),
                    ["expired"] = formatter.QuantityPlain(expired),
                })
            : localiser.Text(
                ProductsPageStringKeys.SliceExpiryArithmetic,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["total"] = formatter.Quantity(total),
                    ["parts"] = string.Join(
                        localiser.Text(ProductsPageStringKeys.SlicePlus),
                        rows.Select(row => formatter.QuantityPlain(row.Quantity))),
                });

        // Rows arrive soonest first, so this is the earliest expired batch, and only that row
        // carries the sold-first note.
        var nextRisk = rows.FirstOrDefault(row => row.IsExpired);

        var noDate = localiser.Text(ProductsPageStringKeys.SliceNoDate);

        var shown = new List<ProductSliceRow>();
        foreach (var row in rows)
        {
            // A batch with no date shows the no-date text in place of a date.
            var expires = row.ExpiresOn is { } date ? formatter.BusinessDate(date) : noDate;

            var (status, tone) = Status(row, localiser, formatter);

            shown.Add(new ProductSliceRow(
                Key: numbered ? row.BatchNo : expires,
                Second: numbered ? expires : row.LocationName,
                Quantity: formatter.Quantity(row.Quantity),
                Status: status,
                Tone: tone,
                Note: ReferenceEquals(row, nextRisk) ? localiser.Text(ProductsPageStringKeys.SliceSoldFirst) : string.Empty,
                BatchUid: row.BatchUid,
                SerialUid: null));
        }

        return new ProductStockSlice(
            Kind: numbered ? ProductSliceKind.Batch : ProductSliceKind.Expiry,
            Arithmetic: arithmetic,
            Rows: shown,
            HasExpired: !expired.IsZero,
            SerialRows: null);
    }

    /// <summary>
    /// Expired, coming due, or fresh - each said in words with its tone, never
    /// by its colour alone.
    ///
    /// Takes the read's own <c>IsExpired</c> and <c>IsNearExpiry</c> rather
    /// than re-deriving them here. No date is its own answer.
    /// </summary>
    static (string Status, StatusTone Tone) Status(ExpiryListRow row, ILocaliser localiser, IValueFormatter formatter)
    {
        // Expiry is checked before the date, so an expired batch always reads as expired whatever
        // DaysRemaining holds.
        if (row.IsExpired)
        {
            return (localiser.Text(ProductsPageStringKeys.SliceExpired), StatusTone.Danger);
        }

        if (row.DaysRemaining is not { } days)
        {
            return (localiser.Text(ProductsPageStringKeys.SliceNoDate), StatusTone.Neutral);
        }

        var days2 = new Dictionary<string, string>(StringComparer.Ordinal) { ["days"] = formatter.Count(days) };

        // The day count both chooses the plural form and fills the days placeholder with the
        // formatted number.
        return row.IsNearExpiry
            ? (localiser.Plural(ProductsPageStringKeys.SliceNearExpiry, days, days2), StatusTone.Warn)
            : (localiser.Plural(ProductsPageStringKeys.SliceFresh, days, days2), StatusTone.Positive);
    }
}
