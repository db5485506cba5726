using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One day of recent trading, for the trend widget. Net sales are net of
/// sales return notes; transactions count only completed sales.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct TrendDay(DateOnly Day, Money Net, int Transactions);

/// <summary>
/// How many of the shop's posted items are sitting on a threshold. Names
/// are deliberately absent: a dashboard tile that read out item names
/// would be a stock listing on a second cadence, and the shelf list
/// already exists for that.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct ShelfSummary(int Low, int OutOfStock);
