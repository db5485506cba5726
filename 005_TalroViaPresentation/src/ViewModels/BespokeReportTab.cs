using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A report that is not the registry's; it builds its own content.
/// </summary>
/// <param name="TabKey">The key this tab is kept under.</param>
/// <param name="Label">The picker's name for it.</param>
/// <param name="Create">Builds the tab's content from the tab's context.</param>
/// <param name="View">The permission needed to see the tab; null where none is.</param>
/// <param name="RequiredFeature">The edition feature the tab needs. Null where the tab needs none.</param>
[EditionFeature(Feature.Reporting)]
public sealed record BespokeReportTab(
    string TabKey,
    ResourceKey Label,
    Func<ReportTabContext, IReportTabContent> Create,
    PermissionKey? View,
    Feature? RequiredFeature = null) : ReportTabDefinition(TabKey);
