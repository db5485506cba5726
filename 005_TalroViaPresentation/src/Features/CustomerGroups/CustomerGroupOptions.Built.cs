using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>How the picker's choices are shaped, held apart from the picker itself so the line of a discounted group and the
/// round trip of a choice to and from its group stay provable without standing up the picker. Each choice's key is the
/// group's uid as text; a choice whose key is not a uid stands for no group.</summary>
[EditionFeature(Feature.Customers)]
public static class CustomerGroupOptions
{
    /// <summary>Every live group, with its name and what it changes on a sale, in the order given. An archived group is
    /// offered only when it is <paramref name="alsoOffer"/>, so a customer already in it still shows it; every other
    /// archived group is hidden.</summary>
    public static IReadOnlyList<PickerOption> Of(
        IEnumerable<CustomerGroup> groups, ILocaliser localiser, IValueFormatter formatter,
        Guid? alsoOffer = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        var options = new List<PickerOption>();
        // Uid is never null, so with no alsoOffer every archived group is dropped. The input order
        // is kept, and nothing is sorted or deduplicated.
        options.AddRange(groups
            .Where(group => !group.IsArchived || group.Uid == alsoOffer)
            .Select(group => new PickerOption(
                KeyOf(group.Uid), group.Name, LineOf(group, localiser, formatter))));
        return options.AsReadOnly();
    }

    /// <summary>The group a choice stands for; null for the "no group" choice, which stands for no group at all.</summary>
    public static Guid? UidOf(PickerOption? option) => option?.Key is string key && Guid.TryParse(key, out var uid) ? uid : null;

    /// <summary>The choice naming the group, or null when there is no group or it is none of them.</summary>
    public static PickerOption? Find(IEnumerable<PickerOption> options, Guid? groupUid)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A null uid gives null without a scan. The no-group choice never matches, since its key
        // does not parse as a uid.
        return groupUid is not null ? options.FirstOrDefault(option => UidOf(option) == groupUid) : null;
    }

    /// <summary>
    /// UidOf reads this text back with Guid.TryParse, so a group's key and its uid round-trip.
    /// </summary>
    private static string KeyOf(Guid uid) => uid.ToString();

    /// <summary>
    /// The discount is scaled by a million, so 150_000 becomes 0.15m for the formatter. A zero
    /// discount gets the no-change line.
    /// </summary>
    private static string LineOf(CustomerGroup group, ILocaliser localiser, IValueFormatter formatter) =>
        group.DiscountScaledPercentage != 0
            ? localiser.Text(CustomerGroupsStringKeys.ChangeLineDiscount,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["percent"] = formatter.Percent(group.DiscountScaledPercentage / 1_000_000m) })
            : localiser.Text(CustomerGroupsStringKeys.ChangeLineNone);
}
