using System.Diagnostics.CodeAnalysis;
using TalroVia.Application.Onboarding;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Settings;

/// <summary>
/// Resolves the effective <see cref="FormatProfile"/> from stored settings, falling back
/// to the shipped defaults.
/// </summary>
/// <remarks>
/// <para>
/// The one path that turns persisted terminology preferences into a value the
/// formatters can use, so every caller reads the same profile.
/// </para>
/// <para>
/// A stored value that does not read back as its type's shape, or names a member the
/// type no longer has, falls back to the shipped default for that one property and the
/// rest still apply.
/// </para>
/// </remarks>
public static class FormatProfileResolver
{
    /// <summary>
    /// Resolves the effective profile for a scope. Unset settings resolve to
    /// <see cref="FormatProfile.Default"/>, so an empty store is the shipped behaviour.
    /// </summary>
    /// <param name="settings">The settings service to resolve through.</param>
    /// <param name="scope">The device/business/location chain; a default scope resolves to the business row.</param>
    /// <returns>The profile to format through.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
    public static FormatProfile Resolve(SettingsService settings, SettingScopeContext scope)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        // The currency is resolved first because the display decimals fall back to its decimal
        // places.
        var currency = ResolveCurrency(settings, scope);
        var separators = Separators(settings, scope);

        return new FormatProfile(
            currency,
            Enumeration(settings, SettingsCatalog.CurrencyPresentation, scope, FormatProfile.Default.Presentation),
            DisplayDecimals(settings, scope, currency),
            Enumeration(settings, SettingsCatalog.DigitGrouping, scope, FormatProfile.Default.Grouping),
            separators.Group,
            separators.Decimal,
            Enumeration(settings, SettingsCatalog.NegativeAmountForm, scope, FormatProfile.Default.Negative),
            default(DigitScript),
            FormatProfile.Default.Rounding,
            settings.Effective(SettingsCatalog.DateFormat, scope).Value,
            settings.Effective(SettingsCatalog.TwelveHourClock, scope).Value)
        {
            CurrencySymbol = Symbol(settings, scope),
        };
    }

    /// <summary>
    /// Resolves the business money currency from its two settings, falling back to
    /// <see cref="FormatProfile.Default"/>'s currency when the stored pair no longer
    /// constructs one, so a bad stored value never throws while formatting.
    /// </summary>
    /// <param name="settings">The settings service to resolve through.</param>
    /// <param name="scope">The device/business/location chain; a default scope resolves to the business row.</param>
    /// <returns>
    /// The business currency, or a fallback built from the stored code when the stored
    /// pair does not construct one.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
    public static Currency ResolveCurrency(ISettingsService settings, SettingScopeContext scope)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        var code = settings.Effective(SettingsCatalog.BusinessCurrency, scope).Value;
        var minorUnits = settings.Effective(SettingsCatalog.BusinessCurrencyMinorUnits, scope).Value;
        // A stored pair that no longer builds a currency falls back without throwing, keeping a
        // readable stored code.
        return BusinessCurrency.Resolve(code, minorUnits) ?? SafeCurrency(code);
    }

    /// <summary>
    /// Whether a string is usable as a currency symbol on an amount line. Unlike a separator
    /// the symbol may be more than one character.
    /// </summary>
    /// <param name="symbol">The glyph to print next to the amount's digits.</param>
    /// <returns>
    /// Whether the symbol is at most 8 characters and carries no digit, control character,
    /// parenthesis, plus, minus or comma.
    /// </returns>
    [SuppressMessage(
        "Major Code Smell", "S3776:Refactor this method to reduce its Cognitive Complexity from 24 to the 15 allowed.",
        Justification = "A flat allow-list check over one string; the disallowed set lists is the whole contract.")]
    public static bool IsCurrencySymbol(string? symbol)
    {
        // Null or longer than 8 characters is refused; an empty string passes this check and the
        // loop, so callers that need a glyph test for empty themselves.
        if (symbol is null || symbol.Length > 8)
        {
            return false;
        }

        foreach (var character in symbol)
        {
            if (char.IsDigit(character) || char.IsControl(character))
            {
                return false;
            }

            // These characters could be read as part of a signed or grouped amount next to the
            // digits.
            switch (character)
            {
                case '(':
                case ')':
                case '+':
                case ',':
                case '-':
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether a value names one of the approved separator glyphs: exactly one character,
    /// and one the caller offers.
    /// </summary>
    /// <param name="value">The stored value, possibly absent.</param>
    /// <param name="offered">The characters this separator is allowed to take.</param>
    /// <returns>Whether <paramref name="value"/> is exactly one of <paramref name="offered"/>.</returns>
    public static bool IsSeparator([NotNullWhen(true)] string? value, IReadOnlyList<char> offered)
    {
        ArgumentNullException.ThrowIfNull(offered, nameof(offered));
        // Only a single character counts; a two-character value is refused even when its first
        // character is offered.
        return value is { Length: 1 } && offered.Contains(value[0]);
    }

    /// <summary>
    /// Reads an enumeration-valued setting back, falling back to the shipped member when
    /// the stored value names nothing the enum still has.
    /// </summary>
    /// <typeparam name="TEnum">The enumeration type.</typeparam>
    /// <param name="settings">The settings service to read through.</param>
    /// <param name="definition">The setting definition to look up.</param>
    /// <param name="scope">The device/business/location chain.</param>
    /// <param name="shipped">The member a missing or unreadable value falls back to.</param>
    /// <returns>The decoded member.</returns>
    private static TEnum Enumeration<TEnum>(
        SettingsService settings,
        SettingDefinition<string> definition,
        SettingScopeContext scope,
        TEnum shipped)
        where TEnum : struct, Enum =>
        Enum.TryParse(settings.Effective(definition, scope).Value, ignoreCase: false, out TEnum value)
            ? value
            : shipped;

    private static int DisplayDecimals(
        SettingsService settings, SettingScopeContext scope, Currency currency)
    {
        // Only an unset count follows the currency; a stored count is clamped to 0 through 4, so a
        // stored 7 shows 4 places.
        var effective = settings.Effective(SettingsCatalog.DisplayDecimals, scope);

        // An unset count follows the currency's own decimal places.
        return effective.IsShippedDefault
            ? currency.DecimalPlaces
            : (int)Math.Clamp(effective.Value, 0, 4);
    }

    /// <summary>
    /// Resolves both separators as one readable pair, so the group and decimal separators
    /// never name the same character. An inconsistent store falls back together.
    /// </summary>
    /// <param name="settings">The settings service to read through.</param>
    /// <param name="scope">The device/business/location chain.</param>
    /// <returns>The group and decimal characters, as a readable pair.</returns>
    private static (char Group, char Decimal) Separators(SettingsService settings, SettingScopeContext scope) =>
        ReadableSeparators(
            settings.Effective(SettingsCatalog.GroupSeparator, scope).Value,
            settings.Effective(SettingsCatalog.DecimalSeparator, scope).Value);

    /// <summary>
    /// Builds the pair from two strings that are each an approved separator and differ from
    /// each other, or falls back together otherwise.
    /// </summary>
    /// <param name="group">The stored group separator, possibly absent.</param>
    /// <param name="point">The stored decimal separator, possibly absent.</param>
    /// <returns>Both stored characters, or both the shipped ones.</returns>
    public static (char Group, char Decimal) ReadableSeparators(string? group, string? point) =>
        IsSeparator(group, FormatProfile.GroupSeparators)
        && IsSeparator(point, FormatProfile.DecimalSeparators)
        && group[0] != point[0]
            ? (group[0], point[0])
            : (FormatProfile.Default.GroupSeparator, FormatProfile.Default.DecimalSeparator);

    /// <summary>
    /// Composes the symbol decoration from the three settings, or leaves the print to the
    /// presentation on its own when the stored symbol is not a safe one.
    /// </summary>
    /// <param name="settings">The settings service to read through.</param>
    /// <param name="scope">The device/business/location chain.</param>
    /// <returns>The decoration, or <see langword="null"/> for the presentation default.</returns>
    private static CurrencyDecoration? Symbol(SettingsService settings, SettingScopeContext scope) =>
        Decoration(
            settings.Effective(SettingsCatalog.CurrencySymbol, scope).Value,
            settings.Effective(SettingsCatalog.CurrencySymbolBefore, scope).Value,
            settings.Effective(SettingsCatalog.CurrencySymbolSpace, scope).Value);

    /// <summary>
    /// Builds the symbol decoration from its three stored parts, refusing a glyph the amount
    /// line could not carry.
    /// </summary>
    /// <param name="symbol">The stored glyph, possibly absent or one <see cref="IsCurrencySymbol"/> refuses.</param>
    /// <param name="before">Whether the glyph leads the amount.</param>
    /// <param name="space">Whether the glyph is set off by a space.</param>
    /// <returns>The decoration, or <see langword="null"/> when there is no safe glyph to carry.</returns>
    public static CurrencyDecoration? Decoration(string? symbol, bool before, bool space) =>
        string.IsNullOrWhiteSpace(symbol) || !IsCurrencySymbol(symbol)
            ? null
            : new CurrencyDecoration(symbol, before, space);

    /// <summary>
    /// Builds a currency from free-form setting text, mapping anything that is not exactly
    /// three ASCII letters onto the default currency instead of throwing.
    /// </summary>
    /// <param name="isoCode">The stored currency code text; may be absent or mistyped.</param>
    /// <returns>A valid currency for the code, or <see cref="FormatProfile.Default"/>'s one.</returns>
    private static Currency SafeCurrency(string? isoCode)
    {
        var code = isoCode?.Trim() ?? string.Empty;
        var fallback = FormatProfile.Default.Currency;
        // A code of three ASCII letters is kept with the default currency's decimal places, since
        // the stored minor units did not construct a currency.
        return code.Length != 3 || !code.All(char.IsAsciiLetter)
            ? fallback
            : Currency.Create(code, fallback.DecimalPlaces);
    }
}
