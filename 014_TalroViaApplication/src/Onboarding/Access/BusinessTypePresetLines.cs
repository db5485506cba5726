using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The words the summary under a business type choice uses to say what the type does to the screens
/// the clerk is about to open.
/// </summary>
/// <remarks>
/// Only the counter settings a clerk would actually notice — <see cref="Headlines"/>. The others in
/// <see cref="BusinessTypePreset.For"/> say nothing on this screen: what they do is invisible until a counter
/// screen reads it, and a wall of strings that mean nothing to the clerk is not a wall the clerk reads.
/// <para>
/// Two screens show this in different places: the choice page under the picker and the
/// confirmation step beside it. Both read from here so there is one list of words and not two that drift.
/// </para>
/// </remarks>
public static class BusinessTypePresetLines
{
    /// <remarks>Five is the line budget — past it the clerk is reading the preset, not choosing a type.</remarks>
    public const int Limit = 5;

    /// <summary>
    /// Subject of the single vocabulary line, kept apart from setting ids so callers can tell the
    /// two kinds of line apart.
    /// </summary>
    public const string VocabularySubject = "vocabulary";

    public static IReadOnlyList<PresetLine> For(AccessBusinessType type)
        => For(type, EditionFeatures.Has);

    public static IReadOnlyList<PresetLine> For(AccessBusinessType type, System.Func<Feature, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);
        return ForPreset(AccessBusinessTypes.PresetOf(type), has);
    }

    /// <summary>
    /// What <paramref name="preset"/> implies, in the words the Settings screen uses for it: the headline settings
    /// the preset sets and, on one line, the vocabulary <c>VocabularySeeds.For</c> seeds for it.
    /// <para>
    /// The business <em>type</em> version is this seen through <c>AccessBusinessTypes.PresetOf</c>, so both
    /// pickers land a counter on the same lines.
    /// </para>
    /// </summary>
    public static IReadOnlyList<PresetLine> ForPreset(Settings.BusinessType preset, System.Func<Feature, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);

        List<PresetLine> lines = new();
        // Only settings in Headlines become lines, and they keep the order the preset gives them.
        foreach (var each in BusinessTypePreset.For(preset).Where(each => Headlines.Contains(each.Definition.Id)))
        {
            lines.Add(new PresetLine(PresetLineKind.Setting, each.Definition.Id, TextOf(each.Value)));
        }

        var vocabulary = VocabularySeeds.For(preset, has);
        if (vocabulary.Count > 0)
        {
            // All seeded vocabulary is joined onto one line, so it uses one slot of the limit
            // however many names there are. With no vocabulary, no line is added.
            lines.Add(new PresetLine(PresetLineKind.Vocabulary, VocabularySubject, string.Join(", ", vocabulary.Select(seed => seed.Name))));
        }

        // The limit is checked after the vocabulary line is added. A preset with five headline
        // settings and some vocabulary comes to six lines, which throws.
        if (lines.Count > Limit)
        {
            throw new InvalidOperationException(FormattableString.Invariant($"{preset} implies {lines.Count} lines and UX-ICO-046 allows {Limit}."));
        }

        return lines;
    }

    /// <summary>
    /// Flags and numbers are written in invariant form, so a setting gives the same text in every
    /// culture and compares equal across types.
    /// </summary>
    private static string TextOf(SettingValue value) => value.Kind switch
    {
        SettingValueKind.Flag => value.AsFlag() ? "true" : "false",
        SettingValueKind.Number => value.AsNumber().ToString(CultureInfo.InvariantCulture),
        _ => value.AsText(),
    };

    /// <summary>
    /// Ordinal ids: a catalog id that differs only by case will not match.
    /// </summary>
    private static readonly HashSet<string> Headlines = new(StringComparer.Ordinal)
    {
        SettingsCatalog.NegativeStockPolicySetting.Id,
        SettingsCatalog.HoldNameRequired.Id,
        SettingsCatalog.BuyFromCustomers.Id,
        SettingsCatalog.ReceiptDesignDiscountColumn.Id,
        SettingsCatalog.AskQuantityOnAdd.Id,
        SettingsCatalog.NavigationHiddenPages.Id,
        SettingsCatalog.ReturnsWindowDays.Id,
    };
}
