/*
 * Turns a BusinessTypeChangeSummary into an ordered list of DoDontItem lines. Each line pairs
 * localised text with a localised lead heading, except the optional opening includes line, which
 * has no lead. Describe runs the Add steps in a fixed order (pages, counter rules, differences,
 * additions), and they all append to one shared list. Each step adds nothing for the parts of the
 * summary that are empty. Name lists are joined with ", ", and category and brand lists longer
 * than NamedInFull are cut to the leading names plus a count of the rest. Named and Arguments
 * build the ordinal-keyed placeholder maps handed to ILocaliser.Text.
 */
using System.Globalization;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Access.Onboarding;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>
///     Words for a pending business-type change — what moves, what it grants, what it
///     tucks away. Pure text, so it tests without a window.
/// </summary>
public static partial class BusinessTypeChangeText
{
    /// <summary>
    ///     Up to this many names are spelled out before the rest collapse into a count.
    /// </summary>
    public const int NamedInFull = 4;

    /// <summary>
    ///     What a proposed business-type choice is about to change: the included line first,
    ///     then the menu, the counter, the differences and what gets added.
    /// </summary>
    public static IReadOnlyList<DoDontItem> Describe(
        ILocaliser localiser,
        BusinessTypeChangeSummary summary,
        string includes)
    {
        // A null argument throws before any item is built. An empty includes string is allowed and
        // only skips the opening line.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(includes);

        var items = new List<DoDontItem>();
        if (includes.Length > 0)
        {
            // The includes text is used as given, without localising, and gets a null lead.
            items.Add(new DoDontItem(includes, null));
        }

        // The call order fixes the order in which items appear, so reordering these calls reorders
        // the shown list.
        AddPages(localiser, summary, items);
        AddCounter(localiser, summary, items);
        AddDifferences(localiser, summary, items);
        AddAdded(localiser, summary, items);

        return items;
    }

    private static void AddPages(ILocaliser localiser, BusinessTypeChangeSummary summary, List<DoDontItem> items)
    {
        // Localised once and shared by both page items.
        var lead = localiser.Text(SetupBusinessStringKeys.DiffLeadMenu);
        // Tucked-away pages come before brought-back ones. Each group becomes one item that names
        // all of its pages through the "pages" placeholder.
        var tucked = PageNames(localiser, summary.PagesTuckedAway);
        if (tucked.Length > 0)
        {
            items.Add(
                new DoDontItem(
                    localiser.Text(SetupBusinessStringKeys.DiffPagesTucked, Named("pages", tucked)),
                    lead));
        }

        var brought = PageNames(localiser, summary.PagesBroughtBack);
        if (brought.Length > 0)
        {
            items.Add(
                new DoDontItem(localiser.Text(SetupBusinessStringKeys.DiffPagesBack, Named("pages", brought)), lead));
        }
    }

    /// <summary>
    ///     The names of the pages behind the given codes, in the order the hidden-pages list offers them.
    /// </summary>
    private static string PageNames(ILocaliser localiser, IReadOnlyList<string> codes)
    {
        // Codes that match no offered page are dropped as well, so a list without any match also
        // yields an empty string and AddPages adds no item.
        if (codes.Count == 0)
        {
            return string.Empty;
        }

        // The order of the result follows HiddenPages.Offered rather than the order of the codes,
        // and duplicate codes collapse. For example, codes ["b", "a"] with a offered before b give
        // a's label, then b's.
        var wanted = new HashSet<string>(codes, StringComparer.Ordinal);
        return string.Join(
            ", ",
            HiddenPages.Offered()
                       .Where(page => wanted.Contains(page.Item1))
                       .Select(page => localiser.Text(NavigationGenerator.LabelFor(page.Item2))));
    }

    private static void AddCounter(ILocaliser localiser, BusinessTypeChangeSummary summary, List<DoDontItem> items)
    {
        var lead = localiser.Text(SetupBusinessStringKeys.DiffLeadCounter);
        // One item per counter rule; BusinessTypePresetText supplies both the text key and its
        // placeholder values.
        foreach (var line in summary.CounterRules)
        {
            items.Add(
                new DoDontItem(
                    localiser.Text(
                        BusinessTypePresetText.KeyFor(line),
                        Arguments(BusinessTypePresetText.Arguments(line))),
                    lead));
        }

        // Comes after any rule lines and shares the counter lead with them.
        if (summary.CounterRulesGoBack)
        {
            items.Add(new DoDontItem(localiser.Text(SetupBusinessStringKeys.DiffRulesBack), lead));
        }
    }

    /// <summary>
    /// Each default that moves is one item: medicine fields under the form lead, expiry and serials
    /// under the new-products lead, label designs under the labels lead.
    /// </summary>
    private static void AddDifferences(ILocaliser localiser, BusinessTypeChangeSummary summary, List<DoDontItem> items)
    {
        foreach (var difference in summary.Differences)
        {
            // The six kinds listed map to form or new-products leads, and any other kind falls
            // through to the labels text and lead.
            var (key, lead) = difference.Kind switch
            {
                BusinessTypeDifferenceKind.MedicineFieldsShown => (SetupBusinessStringKeys.DiffMedicineShown, SetupBusinessStringKeys.DiffLeadForm),
                BusinessTypeDifferenceKind.MedicineFieldsHidden => (SetupBusinessStringKeys.DiffMedicineHidden, SetupBusinessStringKeys.DiffLeadForm),
                BusinessTypeDifferenceKind.NewProductsTrackExpiry => (SetupBusinessStringKeys.DiffExpiryOn, SetupBusinessStringKeys.DiffLeadNew),
                BusinessTypeDifferenceKind.NewProductsStopTrackingExpiry => (SetupBusinessStringKeys.DiffExpiryOff, SetupBusinessStringKeys.DiffLeadNew),
                BusinessTypeDifferenceKind.NewProductsTrackSerials => (SetupBusinessStringKeys.DiffSerialsOn, SetupBusinessStringKeys.DiffLeadNew),
                BusinessTypeDifferenceKind.NewProductsStopTrackingSerials => (SetupBusinessStringKeys.DiffSerialsOff, SetupBusinessStringKeys.DiffLeadNew),
                _ => (SetupBusinessStringKeys.DiffLabels, SetupBusinessStringKeys.DiffLeadLabels),
            };
            // Here the lead is localised per item rather than once before the loop.
            items.Add(new DoDontItem(localiser.Text(key), localiser.Text(lead)));
        }
    }

    private static void AddAdded(ILocaliser localiser, BusinessTypeChangeSummary summary, List<DoDontItem> items)
    {
        var lead = localiser.Text(SetupBusinessStringKeys.DiffLeadAdded);
        if (summary.OptionsAdded.Count > 0)
        {
            // The added options are joined into one vocabulary PresetLine, so they render with the
            // same key and arguments as a preset's vocabulary line.
            var line = new PresetLine(
                PresetLineKind.Vocabulary,
                "vocabulary",
                string.Join(", ", summary.OptionsAdded));
            items.Add(
                new DoDontItem(
                    localiser.Text(
                        BusinessTypePresetText.KeyFor(line),
                        Arguments(BusinessTypePresetText.Arguments(line))),
                    lead));
        }

        AddNames(
            localiser,
            summary.CategoriesAdded,
            SetupBusinessStringKeys.DiffCategories,
            SetupBusinessStringKeys.DiffCategoriesMany,
            lead,
            items);
        AddNames(
            localiser,
            summary.BrandsAdded,
            SetupBusinessStringKeys.DiffBrands,
            SetupBusinessStringKeys.DiffBrandsMany,
            lead,
            items);

        // Units are reported only by count, written in invariant digits, never by name.
        if (summary.UnitsAdded.Count > 0)
        {
            items.Add(
                new DoDontItem(
                    localiser.Text(
                        SetupBusinessStringKeys.DiffUnits,
                        Named("count", summary.UnitsAdded.Count.ToString(CultureInfo.InvariantCulture))),
                    lead));
        }
    }

    private static void AddNames(
        ILocaliser localiser,
        IReadOnlyList<string> names,
        ResourceKey few,
        ResourceKey many,
        string lead,
        List<DoDontItem> items)
    {
        if (names.Count == 0)
        {
            return;
        }

        // Example: with six names and NamedInFull at 4, the many key gets the first four names and
        // "count" = "2". Exactly four names still use the few key with all of them.
        var text = names.Count > NamedInFull
            ? localiser.Text(
                many,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["names"] = string.Join(", ", names.Take(NamedInFull)),
                    ["count"] = (names.Count - NamedInFull).ToString(CultureInfo.InvariantCulture),
                })
            : localiser.Text(few, Named("names", string.Join(", ", names)));
        items.Add(new DoDontItem(text, lead));
    }

    /// <summary>
    /// Ordinal keys, so placeholder names match only with exact case.
    /// </summary>
    private static Dictionary<string, string> Named(string name, string value) =>
        new(StringComparer.Ordinal) { [name] = value };

    /// <summary>
    /// ToDictionary throws if a placeholder name repeats among the pairs.
    /// </summary>
    private static Dictionary<string, string> Arguments((string Name, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
}
