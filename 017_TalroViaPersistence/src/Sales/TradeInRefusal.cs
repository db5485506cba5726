using TalroVia.Application.Sales;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// The refusal returned when the finalisation is held back — its verdict and the serial it named.
/// </summary>
internal sealed record TradeInRefusal(SaleFinalisationVerdict Verdict, string SerialNo);
