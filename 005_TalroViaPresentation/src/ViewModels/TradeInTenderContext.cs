using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Everything the trade-in panel needs to know about the tender it's attached
/// to.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public readonly record struct TradeInTenderContext(
    ITradeInPanel? Panel,
    bool HasCustomer,
    Guid CustomerUid,
    string CustomerName);
