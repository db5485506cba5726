using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;

namespace TalroVia.Presentation.Features.Reports.Stock;

/// <summary>
/// The stock report's tab launchers: what opens for each card, each built over the report
/// window's tab context.
/// </summary>
[EditionFeature(Feature.StockControl)]
public sealed record StockCardTabs(
    Func<ReportTabContext, IReportTabContent> Transfers,
    Func<ReportTabContext, IReportTabContent> CountAccuracy,
    Func<ReportTabContext, IReportTabContent> BatchTrace);
