using System.Globalization;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Orders text first by group (empty text, the interface language's script, the other
/// script, digits, punctuation-led text) and then, within a group, by the language's
/// collation with an ordinal tie-break.
/// </summary>
public sealed class LocaleAwareComparer : IComparer<string?>
{
    /// <summary>Whether the interface language is written in Arabic script.</summary>
    private readonly bool _interfaceScriptIsArabic;

    /// <summary>The collation for the interface language.</summary>
    private readonly CompareInfo _collation;

    /// <summary>
    /// Captures the script flag and the collation once, so each comparison reads fields only.
    /// </summary>
    private LocaleAwareComparer(bool interfaceScriptIsArabic, CompareInfo collation) =>
        (_interfaceScriptIsArabic, _collation) = (interfaceScriptIsArabic, collation);

    /// <summary>Builds the comparer for one language.</summary>
    public static LocaleAwareComparer For(LanguageTag language, CultureInfo? collation = null) =>
        new(language.IsRightToLeft, (collation ?? CultureFor(language)).CompareInfo);

    /// <summary>Which group a value falls in. An empty value and punctuation never mistake
    /// themselves for words.</summary>
    public ScriptOrder GroupOf(string? value)
    {
        // Null, empty and whitespace-only values all form one group, ahead of every other group.
        if (string.IsNullOrWhiteSpace(value))
            return ScriptOrder.Empty;
        // Only the first character decides the group; "7 Up" counts as a digit value whatever
        // follows.
        char first = value[0];
        if (char.IsDigit(first))
            return ScriptOrder.Digit;
        if (!char.IsLetter(first))
            return ScriptOrder.Symbol;
        // A letter goes to the interface script when its Arabic-ness matches the language: in a
        // right-to-left interface Arabic letters lead, and otherwise Latin ones do.
        return IsArabicScript(first) == _interfaceScriptIsArabic
            ? ScriptOrder.InterfaceScript
            : ScriptOrder.OtherScript;
    }

    /// <summary>Orders two values.</summary>
    public int Compare(string? x, string? y)
    {
        var groupX = GroupOf(x);
        var groupY = GroupOf(y);
        if (groupX != groupY)
            return groupX.CompareTo(groupY);
        // Empty values compare equal without collating, so their whitespace never reorders them.
        if (groupX is ScriptOrder.Empty)
            return 0;
        // The ordinal tie-break keeps the order total: "a" and "A" collate equal ignoring case,
        // yet never come out as equal.
        var collated = _collation.Compare(x, y, CompareOptions.IgnoreCase);
        return collated != 0 ? collated : string.CompareOrdinal(x, y);
    }

    /// <summary>True for any value in an Arabic-script block.</summary>
    private static bool IsArabicScript(char value) =>
        value is (>= '\u0600' and <= '\u06FF') or (>= '\u0750' and <= '\u077F')
              or (>= '\u08A0' and <= '\u08FF') or (>= '\uFB50' and <= '\uFDFF')
              or (>= '\uFE70' and <= '\uFEFF');

    /// <summary>The culture whose collation fits the language, when the host has it.</summary>
    private static CultureInfo CultureFor(LanguageTag language)
    {
        try
        {
            // A tag the host has no culture for gets the invariant collation instead of throwing.
            return CultureInfo.GetCultureInfo(language.Value);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
