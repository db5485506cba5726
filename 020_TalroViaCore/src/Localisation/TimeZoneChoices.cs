using System.Globalization;

namespace TalroVia.Core.Localisation;

/// <summary>
/// Curates a country's zones for the setup picker.
/// </summary>
/// <remarks>
/// <para>
/// Zones sharing a current offset, standard offset and daylight-saving support
/// are one choice, since a till's clock cares about nothing finer. The group is
/// represented by the country's primary zone when it is a member, otherwise by
/// the first member with a common name, otherwise by its first member.
/// </para>
/// <para>
/// Largest offset leads. Only zones the runtime knows by an IANA identifier
/// are offered.
/// </para>
/// </remarks>
public static class TimeZoneChoices
{
    private const char Minus = '−';
    private const string NoDaylightSaving = " (no DST)";

    /// <summary>Curated zones for <paramref name="preset"/>, largest offset first.</summary>
    /// <remarks>
    /// <paramref name="at"/> decides what offsets mean for zones that change
    /// seasonally: a summer picker and a winter picker may group and order
    /// the same zones differently.
    /// </remarks>
    public static IReadOnlyList<TimeZoneChoice> For(CountryPreset preset, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(preset);

        var resolved = new List<(string Id, TimeZoneInfo Zone)>();
        foreach (var id in preset.TimeZones)
        {
            // Zones the runtime cannot find, or knows only by a Windows identifier, are dropped
            // silently; an empty result is possible and is returned as an empty list.
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) && zone.HasIanaId)
            {
                resolved.Add((id, zone));
            }
        }
        // Stable sort that moves the primary zone to the front, so it founds its group and keeps
        // the group's first place among equal labels; the preset's order is kept otherwise.
        resolved = resolved.OrderBy(zone => zone.Id == preset.PrimaryTimeZone ? 0 : 1).ToList();

        var groups = new List<Group>();
        foreach (var (id, zone) in resolved)
        {
            // The offset at the given instant, so a zone in daylight saving groups with zones
            // whose base offset is an hour ahead.
            var now = zone.GetUtcOffset(at);
            // Linear search over groups keeps first-seen order, which later decides which clashing
            // label keeps its name; the preset lists are short enough for this.
            var existing = groups.Find(group => group.Base == zone.BaseUtcOffset
                && group.Dst == zone.SupportsDaylightSavingTime && group.Now == now);
            if (existing is null)
            {
                // Every group shares the same primary identifier; Representative only uses it when
                // the primary is actually a member.
                groups.Add(new Group(id, zone.BaseUtcOffset, zone.SupportsDaylightSavingTime, now)
                {
                    PrimaryId = preset.PrimaryTimeZone
                });
            }
            else
            {
                existing.Members.Add(id);
            }
        }

        var named = NamesOf(groups, resolved);
        return
        [
            .. named
                .OrderByDescending(each => each.Group.Now)
                .ThenByDescending(each => each.Group.Base)
                .ThenBy(each => each.Label, StringComparer.Ordinal)
                .Select(each => new TimeZoneChoice(each.Group.Representative, each.Label, each.Group.Now, each.Group.Members))
        ];
    }

    /// <remarks>
    /// Each group starts with its representative's common name or city. Where
    /// names collide, those whose zone keeps no daylight saving get a note;
    /// where they still collide, all but the first fall back to their city.
    /// </remarks>
    private static List<(Group Group, string Label)> NamesOf(
        List<Group> groups, List<(string Id, TimeZoneInfo Zone)> resolved)
    {
        var zoneById = resolved.ToDictionary(each => each.Id, each => each.Zone, StringComparer.Ordinal);
        var labels = groups.Select(group => (Group: group, Label: NameOf(group.Representative))).ToList();

        // Materialised with ToList because the loop rewrites the labels list it groups.
        foreach (var clash in labels
            .GroupBy(each => each.Label, StringComparer.Ordinal)
            .Where(each => each.Count() > 1)
            .ToList())
        {
            foreach (var (group, label) in clash)
            {
                var index = labels.FindIndex(each => each.Group == group);
                var observesDst = zoneById[group.Representative].SupportsDaylightSavingTime;
                // Only zones without daylight saving get the note; if every clashing zone observes
                // it, the labels stay equal for the second pass.
                labels[index] = (group, observesDst ? label : label + NoDaylightSaving);
            }
        }

        foreach (var clash in labels
            .GroupBy(each => each.Label, StringComparer.Ordinal)
            .Where(each => each.Count() > 1)
            .ToList())
        {
            // The first group in a clash keeps its label; the rest take their representative's
            // city, which may still repeat if cities match.
            foreach (var (group, _) in clash.Skip(1))
            {
                var index = labels.FindIndex(each => each.Group == group);
                labels[index] = (group, CityOf(group.Representative));
            }
        }

        return labels;
    }

    /// <summary>Picks a zone out of <paramref name="choices"/> by the identifier this till stores.</summary>
    public static TimeZoneChoice? Find(IReadOnlyList<TimeZoneChoice> choices, string? ianaId)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Matches any member, not just the representative, so a stored identifier still finds its
        // merged group.
        return ianaId is null ? null : choices.FirstOrDefault(choice => choice.Members.Contains(ianaId, StringComparer.Ordinal));
    }

    /// <summary>"UTC−05:00", "UTC+05:30", "UTC+00:00": the offset without the place.</summary>
    public static string OffsetText(TimeSpan offset)
    {
        // A true minus sign for display; anything parsing this text should not expect a hyphen.
        var sign = offset < TimeSpan.Zero ? Minus : '+';
        // Duration gives the magnitude so Hours and Minutes are never negative: minus five and a
        // half hours prints as "UTC−05:30".
        var magnitude = offset.Duration();
        return string.Create(CultureInfo.InvariantCulture, $"UTC{sign}{magnitude.Hours:00}:{magnitude.Minutes:00}");
    }

    /// <summary>A zone's everyday name: a common word, or failing that its city.</summary>
    private static string NameOf(string ianaId)
    {
        return CommonNames.TryGetValue(ianaId, out var name) ? name : CityOf(ianaId);
    }

    /// <summary>The last segment of an IANA identifier, underscores as spaces.</summary>
    private static string CityOf(string ianaId)
    {
        var slash = ianaId.LastIndexOf('/');
        // "America/St_Johns" gives "St Johns"; an identifier with no slash is used whole.
        return (slash < 0 ? ianaId : ianaId[(slash + 1)..]).Replace('_', ' ');
    }

    /// <remarks>
    /// Common names for zones whose city alone would not be the word people use.
    /// </remarks>
    private static readonly Dictionary<string, string> CommonNames = new(StringComparer.Ordinal)
    {
        ["America/New_York"] = "Eastern",
        ["America/Chicago"] = "Central",
        ["America/Denver"] = "Mountain",
        ["America/Phoenix"] = "Arizona",
        ["America/Los_Angeles"] = "Pacific",
        ["America/Anchorage"] = "Alaska",
        ["Pacific/Honolulu"] = "Hawaii",
        ["America/Toronto"] = "Eastern",
        ["America/Winnipeg"] = "Central",
        ["America/Regina"] = "Saskatchewan",
        ["America/Edmonton"] = "Mountain",
        ["America/Vancouver"] = "Pacific",
        ["America/Halifax"] = "Atlantic",
        ["America/St_Johns"] = "Newfoundland",
        ["America/Blanc-Sablon"] = "Atlantic",
        ["America/Coral_Harbour"] = "Eastern",
        ["America/Atikokan"] = "Eastern",
        ["America/Creston"] = "Mountain",
        ["America/Whitehorse"] = "Yukon",
        ["America/Dawson"] = "Yukon",
        ["America/Adak"] = "Hawaii-Aleutian",
        ["Australia/Lord_Howe"] = "Lord Howe Island",
        ["Australia/Eucla"] = "Central Western",
        ["Asia/Novosibirsk"] = "Novosibirsk",
        ["Asia/Yakutsk"] = "Yakutsk",
        ["Europe/Samara"] = "Samara"
    };

    private sealed class Group(string id, TimeSpan baseOffset, bool dst, TimeSpan now)
    {
        public string Id { get; } = id;
        public TimeSpan Base { get; } = baseOffset;
        public bool Dst { get; } = dst;
        public TimeSpan Now { get; } = now;
        /// <summary>
        /// Members always holds the founding id, so Members[0] in Representative never fails.
        /// </summary>
        public List<string> Members { get; } = [id];

        public string Representative
        {
            get
            {
                var primary = Members.Find(member => member == PrimaryId);
                // A group of zones with no common name and no primary falls to its first member,
                // in preset order.
                return primary ?? Members.Find(CommonNames.ContainsKey) ?? Members[0];
            }
        }

        public string? PrimaryId { get; init; }
    }
}
