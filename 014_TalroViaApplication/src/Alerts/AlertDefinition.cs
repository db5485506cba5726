using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>One alert, as a value. Its setting and message keys are computed from its id.</summary>
public readonly record struct AlertDefinition(
    string Id,
    AlertSeverity Severity,
    PermissionKey Permission,
    ReportTarget Target,
    bool HasThreshold,
    Feature? Feature = null,
    bool Counted = true)
{
    /// <summary>
    /// Both the alerts surface and the alert's own feature must be in the build; a null Feature is
    /// passed to EditionFeatures.Has as it stands.
    /// </summary>
    public bool IsInBuild =>
        EditionFeatures.Has(TalroVia.Core.Editions.Feature.AlertsSurface) && EditionFeatures.Has(Feature);

    public string EnabledSettingId => EnabledSettingIdOf(Id);
    public string ThresholdSettingId => ThresholdSettingIdOf(Id);

    /// <summary>
    /// Static so a setting key can be built from an id alone. Example: id "lowstock" gives
    /// "alert.lowstock.enabled".
    /// </summary>
    public static string EnabledSettingIdOf(string alertId) => $"alert.{alertId}.enabled";
    public static string ThresholdSettingIdOf(string alertId) => $"alert.{alertId}.threshold";

    /// <summary>A catalogue key, not a display name.</summary>
    public string MessageKey => $"alert.{Id}.message";

    /// <summary>
    /// Same pattern as the other keys: id "lowstock" gives "alert.lowstock.open".
    /// </summary>
    public string OpenKey => $"alert.{Id}.open";
}
