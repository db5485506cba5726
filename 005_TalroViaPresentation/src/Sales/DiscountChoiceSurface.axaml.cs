using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The cashier's discount choice. Thin and logic-free: it renders
/// <see cref="DiscountChoiceViewModel"/> and forwards the three commit buttons (and Enter) to
/// the view-model. The operator confirms nothing by ticking a box; only the explicit Apply acts.
/// </summary>
public sealed partial class DiscountChoiceSurface : ModalSurface
{
    public DiscountChoiceSurface()
    {
        InitializeComponent();
        // Enter reaches this surface as a ModalHost action request, not a key event. Registering
        // on the surface catches every shortcut that bubbles through it.
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested);
    }

    private SalesViewModel? Screen => DataContext as SalesViewModel;

    private void OnActionRequested(object? sender, ModalActionEventArgs e)
    {
        // Only the confirm action belongs to this surface. Any other action is left unhandled so
        // the host can route it elsewhere.
        if (!string.Equals(e.Action, "DiscountChoiceConfirm", StringComparison.Ordinal))
        {
            return;
        }

        var choice = Screen?.DiscountChoiceModal;
        // Handled is set only when a choice model exists, so an Enter pressed while none is loaded
        // is left to the host.
        if (choice is not null)
        {
            choice.Confirm();
            e.Handled = true;
        }
    }

    private void OnBestOnly(object? sender, RoutedEventArgs e) => Screen?.DiscountChoiceModal?.ChooseBestOnly();

    private void OnApplyAll(object? sender, RoutedEventArgs e) => Screen?.DiscountChoiceModal?.ChooseAll();

    private void OnApplyTicked(object? sender, RoutedEventArgs e) => Screen?.DiscountChoiceModal?.ChooseTicked();
}
