using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of setting a unit's installed-on date.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceInstalledOnVerdict
{
    /// <summary>
    /// The date was saved.
    /// </summary>
    Saved = 1,
    /// <summary>
    /// The date was already set to this value.
    /// </summary>
    NoChange,
    /// <summary>
    /// No unit has that serial.
    /// </summary>
    UnknownSerial,

    /// <summary>The unit has left the shop — there is no cover left to start.</summary>
    UnitNotInstallable,

    /// <summary>Batteries and the like are not managed by start date, so a date would have been silently discarded.</summary>
    NoCoverStartsOnADate,

    /// <summary>
    /// The date given is after today.
    /// </summary>
    DateInTheFuture,

    /// <summary>A date before the sale it started from would be dressed up as a working date.</summary>
    DateBeforeTheSale,

    /// <summary>The product form records no installation fact of its own — refused rather than handing the movement table a guess.</summary>
    FactNotForType,

    /// <summary>The device's facts with the new date fail their own checks; the problem says which.</summary>
    FactsRefused
}
