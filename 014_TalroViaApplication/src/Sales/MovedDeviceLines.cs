/*
 * Removes serial-tracked lines whose serial is now in stock under a different product from a cart
 * projection. It adds each removed serial number to movedCodes and returns an adjusted copy, or
 * the same basket when nothing was removed.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.Returns)]
public static class MovedDeviceLines
{
    public static CartStateProjection SetAside(
        CartStateProjection basket,
        ISerialStore serials,
        ICollection<string> movedCodes)
    {
        ArgumentNullException.ThrowIfNull(basket);
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(movedCodes);

        // kept stays null until the first removal, so an unchanged basket is returned as the same
        // instance without copying.
        List<CartLineInput>? kept = null;
        for (var index = 0; index < basket.Lines.Count; index++)
        {
            var line = basket.Lines[index];
            if (line.SerialUid is { } serialUid
                && serials.Find(serialUid) is { } serial
                && serial.State == SerialState.InStock
                && serial.ProductUid != line.ProductUid)
            {
                // On the first removal, the lines before it are copied in to keep their order, and
                // each later kept line is then appended below.
                kept ??= [.. basket.Lines.Take(index)];
                movedCodes.Add(line.SerialNo);
                continue;
            }

            kept?.Add(line);
        }

        // The selection is clamped to the new last index. With 5 lines, selection 4 and 2 removed,
        // 3 remain and the selection becomes 2; an emptied cart gets -1.
        return kept is null
            ? basket
            : basket with
            {
                Lines = kept,
                SelectedLineIndex = kept.Count == 0
                    ? -1
                    : Math.Min(basket.SelectedLineIndex, kept.Count - 1)
            };
    }
}
