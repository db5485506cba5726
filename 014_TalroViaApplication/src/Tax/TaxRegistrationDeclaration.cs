using TalroVia.Application.Settings;

namespace TalroVia.Application.Tax;

/// <summary>
/// The shop's answer to the tax-registration onboarding question, kept across restarts.
/// </summary>
/// <remarks>
/// <para>
/// The answer is the <c>tax.registration_status</c> setting the onboarding dialog writes once.
/// Until the operator answers, that setting sits at its shipped default and the shop is treated as
/// unregistered, which is the safe state: a registered shop only ever collects more, never less.
/// </para>
/// </remarks>
public static class TaxRegistrationDeclaration
{
    /// <summary>The stored value of a shop that charges FBR sales tax.</summary>
    public const string Registered = "registered";

    /// <summary>The stored value of a shop that does not.</summary>
    public const string NotRegistered = "not_registered";

    /// <summary>
    /// Gets a value indicating whether the operator has given an answer, distinct from simply being
    /// shown the question and dismissing it unanswered.
    /// </summary>
    /// <param name="settings">The settings surface the answer is read from.</param>
    /// <param name="context">The scope the read applies in.</param>
    /// <returns><c>true</c> once an answer is stored; otherwise <c>false</c>.</returns>
    public static bool IsAnswered(ISettingsService settings, in SettingScopeContext context)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Any stored answer counts, even one equal to the shipped default's value, as long as the
        // setting is no longer flagged as the shipped default.
        return !settings.Effective(SettingsCatalog.TaxRegistrationStatus, context).IsShippedDefault;
    }

    /// <summary>
    /// Gets a value indicating whether the shop declared itself registered for sales tax.
    /// </summary>
    /// <param name="settings">The settings surface the answer is read from.</param>
    /// <param name="context">The scope the read applies in.</param>
    /// <returns><c>true</c> when the shop is registered; otherwise <c>false</c>.</returns>
    public static bool IsRegistered(ISettingsService settings, in SettingScopeContext context)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the exact ordinal string "registered" counts; an unanswered setting, a different
        // case or any other value reads as not registered.
        return string.Equals(
            settings.Effective(SettingsCatalog.TaxRegistrationStatus, context).Value,
            Registered,
            StringComparison.Ordinal);
    }
}
