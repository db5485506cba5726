/*
 * Turns named modal actions into serial-list moves and a serial choice on the sales view model
 * bound as this modal's data context.
 */
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Serials;

[EditionFeature(Feature.Sales)]
public sealed partial class SerialChooserModal : ModalSurface
{
    public SerialChooserModal()
    {
        InitializeComponent();
        // Direct plus Bubble catches actions raised on the modal itself and those bubbling up from
        // its children.
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Null when the data context is anything else, so every handler then does nothing.
    /// </summary>
    private SalesViewModel? Screen => DataContext as SalesViewModel;

    private void OnActionRequested(object? sender, ModalActionEventArgs e)
    {
        var screen = Screen;
        if (screen is null)
        {
            return;
        }

        // Unlisted action names stay unhandled, so the event keeps bubbling to other handlers.
        switch (e.Action)
        {
            case "MoveSerialUp":
                screen.MoveSerialSelection(-1);
                e.Handled = true;
                return;
            case "MoveSerialDown":
                screen.MoveSerialSelection(1);
                e.Handled = true;
                return;
            case "ChooseSerialFromDialog":
                screen.ChooseSerialFromDialog();
                e.Handled = true;
                return;
        }
    }

    /// <summary>
    /// Same choice as the "ChooseSerialFromDialog" action, reached from a routed event instead.
    /// </summary>
    private void OnSerialConfirmed(object? sender, RoutedEventArgs e)
    {
        Screen?.ChooseSerialFromDialog();
    }
}
