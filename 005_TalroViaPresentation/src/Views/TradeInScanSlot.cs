using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The place on the payment step where the sale's trade-in panel is mounted; the payment view hands it the panel's
/// view model once, and the scan view draws it.
/// </summary>
public sealed class TradeInScanSlot : ContentControl
{
    public TradeInScanSlot()
    {
        ContentTemplate = new FuncDataTemplate<TradeInScanViewModel>((model, _) => new TradeInScanView { DataContext = model });
    }
}
