namespace TalroVia.Domain.Catalog;

/// <summary>
/// What you were told was covered when you bought something — the covers on it and the leaflet's wording, frozen for the life of the sale.
/// </summary>
public sealed record SoldWarranty(IReadOnlyList<WarrantyCopy> Covers, string Terms)
{
    /// <summary>What you were sold without any warranty at all.</summary>
    public static SoldWarranty None { get; } = new([], string.Empty);

    /// <summary>
    /// The latest day any cover ends, or null when no cover has an end yet.
    /// </summary>
    public DateOnly? LatestEnd => Covers.Select(cover => cover.EndsOn).Where(end => end is not null).Max();

    /// <summary>
    /// What the customer's own write-down says — the start date given for each cover that counts from a
    /// date and has none yet. A carried cover, or one counted from the sale, is left as it is, and a date
    /// before <paramref name="soldOn"/> or on or after <paramref name="nextSoldOn"/> is ignored.
    /// Returns this same copy when nothing changed.
    /// </summary>
    public SoldWarranty WithInstallationDays(
        IReadOnlyDictionary<string, DateOnly> coverStarts, DateOnly? soldOn = null, DateOnly? nextSoldOn = null)
    {
        // A null map throws even when there are no covers to fill in.
        ArgumentNullException.ThrowIfNull(coverStarts);
        // With no start dates given there is nothing to change, so this same instance comes back.
        if (coverStarts.Count == 0)
        {
            return this;
        }

        var changed = false;
        var covers = new List<WarrantyCopy>(Covers.Count);
        foreach (var cover in Covers)
        {
            // Both date bounds are optional. The lower one is inclusive and the upper one
            // exclusive. For example, sold 1 Mar and next sold 1 Jun accepts 1 Mar but ignores 1
            // Jun.
            if (cover.StartsOn is null
                && !cover.IsCarried
                && cover.StartRule == WarrantyStartRule.FromDate
                && coverStarts.TryGetValue(cover.Name, out var installedOn)
                && (soldOn is not { } after || installedOn >= after)
                && (nextSoldOn is not { } before || installedOn < before))
            {
                // Only the start date changes; the name, length, unit and rule stay as they were.
                covers.Add(cover with { StartsOn = installedOn });
                changed = true;
                continue;
            }

            covers.Add(cover);
        }

        // Giving back the same instance when nothing was filled in lets callers see by reference
        // that nothing changed.
        return changed ? this with { Covers = covers } : this;
    }
}
