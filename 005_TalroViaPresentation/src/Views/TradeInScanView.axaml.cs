using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Tiny workstation for bringing in a used unit: a scan field plus
/// a warning notice. Moves focus to the scan field when the view model asks.
/// </summary>
[EditionFeature(Feature.Serials)]
public sealed partial class TradeInScanView : UserControl
{
    private TradeInScanViewModel? followed;

    public TradeInScanView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribing the previous view model keeps an old one from still moving focus into this
        // view after the data context changes.
        if (followed is not null)
            followed.FocusRequested -= OnFocusRequested;

        followed = DataContext as TradeInScanViewModel;
        if (followed is not null)
            followed.FocusRequested += OnFocusRequested;
    }

    /// <summary>
    /// Posted at Loaded priority rather than focused inline, so the scan field gets focus once
    /// pending layout and load work has run; focusing earlier can be lost if the field is not yet
    /// attached.
    /// </summary>
    private void OnFocusRequested(object? sender, System.EventArgs e) =>
        Dispatcher.UIThread.Post(() => TradeInScanBox.FocusInput(), DispatcherPriority.Loaded);
}
