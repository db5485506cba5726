using TalroVia.Core.Monetary;

namespace TalroVia.Application.Settings;

/// <summary>Where a country preset is being applied from</summary>
public enum CountryPresetScope
{
    /// <summary>On the install</summary>
    FirstRun = 1,

    /// <summary>From settings, before anything has been sold</summary>
    SettingsBeforeTrading = 2,

    /// <summary>From settings, keeping the currency already in use</summary>
    SettingsKeepingCurrency = 3
}

/// <summary>Why applying a country preset did or did not go through</summary>
public enum CountryPresetVerdict
{
    /// <summary>
    /// Numbered from 1, so an unset verdict (0) is never read as Applied.
    /// </summary>
    Applied = 1,
    NotPermitted = 2,
    CurrencyUnsupported = 3,
    TimeZoneUnresolvable = 4,
    /// <summary>
    /// Refuses a FirstRun preset once onboarding is over.
    /// </summary>
    OnboardingComplete = 5,
    /// <summary>
    /// Goes with the SettingsBeforeTrading scope, which is only for a shop that has not sold
    /// anything yet.
    /// </summary>
    HistoryExists = 6,
    NotCoordinator = 7,
    /// <summary>
    /// A single setting the preset wrote was refused, as opposed to the whole preset being refused.
    /// </summary>
    SettingRefused = 8
}

/// <summary>Why changing the business's country did or did not go through</summary>
public enum BusinessCountryVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Applied.
    /// </summary>
    Applied = 1,
    NotListed = 2,
    /// <summary>
    /// The country change asks the user to confirm before it writes anything.
    /// </summary>
    ConfirmationRequired = 3,
    PlanChanged = 4,
    /// <summary>
    /// Sits apart from MoneyDefaultsVerdict.CurrencyUnsized, which is about the money defaults
    /// rather than the country.
    /// </summary>
    CurrencyCannotBeRescaled = 5,
    Incomplete = 6
}

/// <summary>Why a change to the money defaults did or did not go through</summary>
public enum MoneyDefaultsVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Applied.
    /// </summary>
    Applied = 1,
    CurrencyUnsized = 2,
    NotPermitted = 3,
    SettingRefused = 4
}
