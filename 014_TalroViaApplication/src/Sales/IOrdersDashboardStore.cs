namespace TalroVia.Application.Sales;

/// <summary>
/// Where open orders are read from. One method on purpose: a read that took its XAML names or a
/// stored-procedure name would be wrong on every database but one, so the models put the read
/// behind this seam and the host puts the real query behind it.
/// </summary>
public interface IOrdersDashboardStore
{
    /// <summary>
    /// Takes one search and answers with one read; every query detail stays in the host.
    /// </summary>
    OrdersDashboardRead Read(OrdersDashboardSearch search);
}
