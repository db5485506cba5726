/*
 * Pairs a sale finalisation verdict with the serial number it concerns.
 */
namespace TalroVia.Persistence.Finalisation
{
    /// <summary>
    /// As a record, two refusals are equal when verdict and serial match.
    /// </summary>
    public sealed record PlanRefusal(
    TalroVia.Application.Sales.SaleFinalisationVerdict Verdict,
    string SerialNo);
}
