using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Alerts;

/// <summary>
/// One thing an alert is about, as a screen lists it.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public readonly record struct AlertItem(
    string Name,
    string Reference = "",
    Quantity? Quantity = null,
    Quantity? Minimum = null,
    Money? Amount = null,
    DateTimeOffset? When = null,
    DateOnly? Date = null,
    int? Days = null,
    DeviceGaps DeviceLeft = DeviceGaps.None,
    ProductGaps ProductLeft = ProductGaps.None,
    bool IsProduct = false);

/// <summary>
/// One alert as a screen shows it — the definition, what it is about, and the verdict at hand.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public readonly partial record struct ActiveAlert(
    AlertDefinition Definition,
    Guid SubjectUid,
    DateOnly Occurrence,
    int Count,
    Guid? AcknowledgedBy,
    DateTimeOffset? AcknowledgedAtUtc,
    int SeenCount = 0,
    IReadOnlyList<AlertItem>? Items = null,
    bool HiddenFromStrip = false)
{
    /// <summary>
    /// Someone has marked this occurrence as seen.
    /// </summary>
    public bool Acknowledged => AcknowledgedBy is not null;

    /// <summary>
    /// The count has risen past what was seen when the alert was acknowledged.
    /// </summary>
    public bool GotWorse => Acknowledged && Count > SeenCount;

    /// <remarks>
    /// <b>Every critical alert</b> is pinned (<see cref="AlertSeverity.Critical"/>).
    /// </remarks>
    public bool IsPinned => Definition.Severity is AlertSeverity.Critical;

    /// <remarks>
    /// Whether the screen shows the alert at all: pinned, not acknowledged, or worse since it was
    /// acknowledged.
    /// </remarks>
    public bool Show => IsPinned || !Acknowledged || GotWorse;
}
