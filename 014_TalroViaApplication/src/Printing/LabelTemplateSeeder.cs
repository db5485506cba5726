using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Seeds every shipped label preset exactly once.
///
/// A rebuilt database, a restored backup taken before a preset existed, or an
/// upgrade that adds a label type must all leave the merchant with the full
/// official set - so a preset is considered present if one already exists with
/// that <see cref="LabelTemplate.PresetCode"/>.
/// Skipping by that same code also makes every run idempotent by construction.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed class LabelTemplateSeeder
{
    private readonly ILabelTemplateStore store;

    public LabelTemplateSeeder(ILabelTemplateStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        this.store = store;
    }

    /// <summary>
    /// Seeds the shipped presets the merchant does not already have and
    /// returns exactly those - empty when every preset is present already.
    ///
    /// Returning only what was created, rather than every preset, is what
    /// lets a caller tell "this upgrade just added three label types" apart
    /// from "nothing to do".
    /// </summary>
    public IReadOnlyList<LabelTemplate> Seed()
    {
        // Empty preset codes are left out, so templates without a code never count as a shipped
        // preset being present. Codes match ordinally, so ones differing only in case are
        // distinct.
        HashSet<string> present = store.All()
            .Select(template => template.PresetCode)
            .Where(code => code.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        var created = new List<LabelTemplate>();

        foreach (LabelTemplate template in ShippedLabelTemplates.All())
        {
            if (present.Contains(template.PresetCode))
            {
                continue;
            }

            // Each preset is saved before the next is checked. If a save throws, the ones already
            // saved stay, and the next run skips them and seeds only the rest.
            store.Save(template);
            created.Add(template);
        }

        return created;
    }
}
