using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>
/// Turns price boards into <see cref="PickerOption"/>s, once,
/// and back into <see cref="Guid"/>s for the operation that
/// asked.
/// </summary>
/// <remarks>
/// Archived boards aren't offered, except one the caller
/// names explicitly, such as the board the customer's
/// already on, so they're not silently cleared.
/// </remarks>
[EditionFeature(Feature.Screens)]
public static class CustomerGroupOptions
{
    /// <summary>
    /// The pulldown's entries for
    /// <paramref name="groups"/>: each board that's not
    /// archived, plus an archived board if
    /// <paramref name="alsoOffer"/> names it.
    /// </summary>
    /// <param name="groups">Every board on this terminal's
    /// roster, including archived ones.</param>
    /// <param name="localiser">For a board's discount line.</param>
    /// <param name="formatter">For a board's discount line.</param>
    /// <param name="alsoOffer">A board id to offer even if it's
    /// archived, because it's the one the customer's already
    /// on. null changes nothing.</param>
    public static IReadOnlyList<PickerOption> Of(
        IEnumerable<CustomerGroup> groups,
        ILocaliser localiser,
        IValueFormatter formatter,
        Guid? alsoOffer = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        var options = new List<PickerOption>();

        // Archived boards are dropped unless their id equals alsoOffer; a null alsoOffer never
        // equals a board id, so then only active boards remain. No no-group entry is added here.
        options.AddRange(groups
            .Where(group => !group.IsArchived || group.Uid == alsoOffer)
            .Select(group => new PickerOption(
                KeyOf(group.Uid),
                group.Name,
                LineOf(group, localiser, formatter))));

        return options.AsReadOnly();
    }

    /// <summary>
    /// Which group an entry stands for: a board id for one of
    /// <see cref="Of"/>'s entries, or null when the option is
    /// null or its key isn't a board id.
    /// </summary>
    public static Guid? UidOf(PickerOption? option) =>
        option is not null && Guid.TryParse(option.Key as string, out var uid) ? uid : null;

    /// <summary>
    /// The entry in <paramref name="options"/> that names
    /// <paramref name="groupUid"/>, or null when
    /// <paramref name="groupUid"/> is null or no entry names it.
    /// </summary>
    public static PickerOption? Find(IEnumerable<PickerOption> options, Guid? groupUid)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (groupUid is not { } uid)
        {
            return null;
        }

        // Matching goes through UidOf, so an entry whose key isn't a board id never matches.
        return options.FirstOrDefault(option => UidOf(option) == uid);
    }

    /// <summary>
    /// UidOf parses the key back with Guid.TryParse, so the key must stay in a form that
    /// round-trips.
    /// </summary>
    private static string KeyOf(Guid uid) => uid.ToString();

    // A board's second line: what it buys them at the till.
    private static string LineOf(CustomerGroup group, ILocaliser localiser, IValueFormatter formatter) =>
        group.DiscountScaledPercentage == 0
            ? localiser.Text(CustomerGroupsStringKeys.ChangeLineNone)
            : localiser.Text(CustomerGroupsStringKeys.ChangeLineDiscount,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["percent"] = formatter.Percent(group.DiscountScaledPercentage / 1_000_000m),
                });
}
