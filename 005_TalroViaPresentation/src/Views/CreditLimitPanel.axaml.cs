/*
 * Routes the save key shortcut and the save and cancel buttons of a credit limit panel to the view
 * model in its DataContext; saves start without being awaited and their tasks go to
 * ViewTasks.Observe.
 */
using Avalonia.Controls;
using Avalonia.Input;

using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.CreditLimits)]
public sealed partial class CreditLimitPanel : UserControl
{
    public CreditLimitPanel() => InitializeComponent();

    private void OnPanelKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not CreditLimitViewModel model || !model.IsOpen)
        {
            return;
        }

        // The pattern also fails when LeaveQuestion is null, so the shortcut saves only while a
        // leave question exists and is closed.
        if (model.LeaveQuestion is { IsOpen: false } && model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            // Marked handled so the key stops routing further.
            e.Handled = true;
            Observe(model.SaveAsync());
        }
    }

    private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CreditLimitViewModel model)
        {
            Observe(model.SaveAsync());
        }
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is CreditLimitViewModel model)
        {
            model.RequestCancel();
        }
    }

    private static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running);
}
