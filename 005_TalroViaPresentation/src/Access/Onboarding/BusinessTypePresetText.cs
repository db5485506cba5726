using System;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// How each preset line is worded, in two parts kept together on purpose so the renderer never
/// branches: the key, and the arguments that fill its placeholders. Two places need sentences the
/// whole-value lookup can't give — the negative-stock line names its setting <i>inside</i> the
/// sentence (so the sentence is chosen by policy), and the returns-window line prints its days —
/// and both are settled here, away from the renderer.
/// </summary>
public static class BusinessTypePresetText
{
    /// <summary>The most the restrained sentences print; a longer list prints first names plus a count.</summary>
    public const int NamedInFull = 3;

    /// <summary>Policy token ⇄ its sentence, one UI sentence per catalog policy.</summary>
    private static readonly (NegativeStockPolicy Policy, ResourceKey Key)[] Sentences =
    [
        (NegativeStockPolicy.Allowed, AccessOnboardingStringKeys.TypePresetStockAllowed),
        (NegativeStockPolicy.Blocked, AccessOnboardingStringKeys.TypePresetStockBlocked),
        (NegativeStockPolicy.AllowedWithApproval, AccessOnboardingStringKeys.TypePresetStockApproval),
    ];

    /// <summary>The sentence the line prints in — chosen by its content, never positionally.</summary>
    public static ResourceKey KeyFor(PresetLine line)
    {
        // Vocabulary rows: the same sentence, punctuated to the count of what it names.
        if (line.Kind == PresetLineKind.Vocabulary)
            return NamesOf(line).Length <= NamedInFull
                ? AccessOnboardingStringKeys.TypePresetVocabulary
                : AccessOnboardingStringKeys.TypePresetVocabularyMany;

        // Settings: one sentence per known subject, its value (and policy) chosen within it.
        if (line.Subject == SettingsCatalog.NegativeStockPolicySetting.Id)
        {
            // The match is against each policy's token, so a new policy with no entry in Sentences
            // throws instead of printing a wrong sentence.
            foreach (var (policy, key) in Sentences)
                if (line.Value == NegativeStock.TokenOf(policy)) return key;
            throw Unknown(line);
        }

        // Each boolean setting has a sentence only for "true"; a preset that carries "false" falls
        // through to the throw at the end.
        if (line.Subject == SettingsCatalog.HoldNameRequired.Id && line.Value == "true")
            return AccessOnboardingStringKeys.TypePresetHoldName;

        if (line.Subject == SettingsCatalog.BuyFromCustomers.Id && line.Value == "true")
            return AccessOnboardingStringKeys.TypePresetBuyFromCustomers;

        if (line.Subject == SettingsCatalog.ReceiptDesignDiscountColumn.Id && line.Value == "true")
            return AccessOnboardingStringKeys.TypePresetDiscountColumn;

        if (line.Subject == SettingsCatalog.AskQuantityOnAdd.Id && line.Value == "true")
            return AccessOnboardingStringKeys.TypePresetAskQuantity;

        // Any non-empty value counts here, and the sentence does not receive the hidden pages as
        // an argument.
        if (line.Subject == SettingsCatalog.NavigationHiddenPages.Id && line.Value.Length > 0)
            return AccessOnboardingStringKeys.TypePresetHiddenPages;

        // NumberStyles.None refuses signs, spaces and separators, so "+7" or " 7" goes unmatched
        // and reaches the throw, and 0 does the same. For example, 1 picks the singular sentence
        // and 14 the plural one.
        if (line.Subject == SettingsCatalog.ReturnsWindowDays.Id
            && long.TryParse(line.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var days)
            && days > 0)
            return days == 1
                ? AccessOnboardingStringKeys.TypePresetReturnWindowOne
                : AccessOnboardingStringKeys.TypePresetReturnWindow;

        // A line with no sentence fails loudly here, so the preview never shows a blank or wrongly
        // worded line.
        throw Unknown(line);
    }

    /// <summary>The placeholders <see cref="KeyFor"/>'s sentence needs, filled from the line's own value.</summary>
    public static (string Key, string Value)[] Arguments(PresetLine line)
    {
        // The only parameter a setting line can carry — days of returns.
        if (line.Kind == PresetLineKind.Setting
            && line.Subject == SettingsCatalog.ReturnsWindowDays.Id)
            return [("days", line.Value)];

        // Setting lines other than the returns window fill no placeholders.
        if (line.Kind != PresetLineKind.Vocabulary) return [];

        // Example: "Rice, Dal, Oil, Sugar, Salt" splits into 5 names, which is more than 3, so
        // this returns count "5" and names "Rice, Dal, Oil".
        var names = NamesOf(line);
        return names.Length <= NamedInFull
            ? [("names", line.Value)]
            : [("count", names.Length.ToString(CultureInfo.InvariantCulture)), ("names", string.Join(", ", names.Take(NamedInFull)))];
    }

    /// <summary>
    /// Splitting on ", " must match the separator the preset joins its names with; empty entries
    /// are dropped, so an empty value counts as zero names.
    /// </summary>
    private static string[] NamesOf(PresetLine line) =>
        line.Value.Split(", ", System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The invariant formatting keeps the message independent of the current culture.
    /// </summary>
    private static System.InvalidOperationException Unknown(PresetLine line) => new(
        FormattableString.Invariant($"P2 has no sentence for the preset line {line.Kind} '{line.Subject}' = '{line.Value}' (UX-ICO-046)."));
}
