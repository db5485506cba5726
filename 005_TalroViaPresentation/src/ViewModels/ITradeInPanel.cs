using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The trade-in panel contract: the tender view-model pushes tenders in,
/// the panel control owns capture + the running trade-in line.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public interface ITradeInPanel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The tender view-model calls this to push a payment in; Detach takes the same payment back
    /// out.
    /// </summary>
    void Attach(PaymentViewModel payment);
    void Detach(PaymentViewModel payment);

    /// <summary>
    /// Default implementation completes at once without doing anything, so panels that don't
    /// support editing need not override it.
    /// </summary>
    public System.Threading.Tasks.Task EditAsync(int lineNo, TalroVia.Application.Payments.TradeInEntry entry)
        => System.Threading.Tasks.Task.CompletedTask;
    void Activate();
    System.Threading.Tasks.Task ScanAsync();
}
