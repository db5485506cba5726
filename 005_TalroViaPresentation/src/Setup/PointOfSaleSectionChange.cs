using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// A not-yet-committed point-of-sale section value.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed record PointOfSaleSectionChange(
    SettingDefinition Definition,
    SettingValue Value,
    Action Commit);
