/*
 * Builds the plain localised sentences for two devices in conflict. HeldRest describes the device
 * the purchase still holds by location, arrival date and, when known, supplier. LeftLead opens the
 * sentence for the device that left, with the wording chosen by its serial state and by which of
 * buyer and price are known. Both pass named placeholder values to the localiser through
 * Arguments.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Plain sentences, resolved on the screen's own thread: one for the device the purchase had to keep, one for
/// the one that left the shop first.
/// </summary>
[EditionFeature(Feature.Inventory)]
internal static class DeviceConflictSentences
{
    /// <summary>The sentence for the device the incomplete purchase already holds.</summary>
    internal static string HeldRest(
        ILocaliser localiser, IValueFormatter formatter, DeviceConflictFacts read)
    {
        // A missing arrival date and an empty formatted date are treated alike: both fall back to
        // the not-recorded answer, so the date placeholder is never blank.
        var when = read.CameInOn is { } day ? formatter.BusinessDate(day) : string.Empty;
        if (when.Length == 0)
        {
            when = localiser.Text(DeviceStringKeys.AnswerNotRecorded);
        }

        // An empty supplier name selects the shorter sentence, which has no supplier placeholder
        // at all.
        return read.SupplierName.Length == 0
            ? localiser.Text(DeviceConflictStringKeys.HeldRest,
                Arguments(("where", read.LocationName), ("date", when)))
            : localiser.Text(DeviceConflictStringKeys.HeldRestFrom,
                Arguments(("where", read.LocationName), ("date", when), ("supplier", read.SupplierName)));
    }

    /// <summary>The open of the sentence for the device that left — the stock screen words the rest.</summary>
    internal static string LeftLead(
        ILocaliser localiser, IValueFormatter formatter, SerialState state, DeviceConflictFacts read)
    {
        var when = read.LeftOn is { } day ? formatter.BusinessDate(day) : string.Empty;
        // Unlike HeldRest, a missing leave date drops the whole lead to the unknown sentence
        // rather than filling in a placeholder date.
        if (when.Length == 0)
        {
            return localiser.Text(DeviceConflictStringKeys.LeftUnknown);
        }

        switch (state)
        {
            case SerialState.Sold:
                {
                    // The four Sold keys cover buyer and price, buyer only, price only, and
                    // neither. For example, a named buyer with SoldFor null gives SoldTo with only
                    // the date and customer.
                    var toWhom = read.BuyerName.Length > 0;
                    var price = read.SoldFor is { } money ? formatter.Amount(money) : string.Empty;
                    if (toWhom && price.Length > 0)
                    {
                        return localiser.Text(DeviceConflictStringKeys.SoldToFor,
                            Arguments(("date", when), ("customer", read.BuyerName), ("price", price)));
                    }

                    if (toWhom)
                    {
                        return localiser.Text(DeviceConflictStringKeys.SoldTo,
                            Arguments(("date", when), ("customer", read.BuyerName)));
                    }

                    return price.Length == 0
                        ? localiser.Text(DeviceConflictStringKeys.Sold, Arguments(("date", when)))
                        : localiser.Text(DeviceConflictStringKeys.SoldFor,
                            Arguments(("date", when), ("price", price)));
                }
            case SerialState.WrittenOff:
                return localiser.Text(DeviceConflictStringKeys.WrittenOff, Arguments(("date", when)));
            case SerialState.ReturnedToSupplier:
                return localiser.Text(
                    DeviceConflictStringKeys.ReturnedToSupplier, Arguments(("date", when)));
            // Any other state also gets the unknown sentence, even when a leave date is present.
            default:
                return localiser.Text(DeviceConflictStringKeys.LeftUnknown);
        }
    }

    /// <summary>
    /// ToDictionary throws on a repeated name, so each placeholder may be passed only once. Ordinal
    /// comparison means names must match exactly.
    /// </summary>
    private static Dictionary<string, string> Arguments(params (string Name, string Value)[] pairs)
        => pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
}
