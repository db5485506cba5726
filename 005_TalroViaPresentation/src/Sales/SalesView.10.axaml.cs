using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TalroVia.Application.Common.Localization;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales.ViewModels;
using TalroVia.Presentation.Sales.ViewModels.Cart;
using TalroVia.Presentation.Sales.ViewModels.Categories;
using TalroVia.Presentation.Sales.ViewModels.Payment;
using TalroVia.Presentation.Sales.ViewModels.Products;
using TalroVia.Presentation.Sales.ViewModels.Receipt;
using TalroVia.Presentation.Sales.ViewModels.Shifts;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    /// <summary>
    /// Shared Click handler for every button from SalesToolbarButtonTemplate.
    /// </summary>
    private void OnToolbarCommand(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesViewModel vm)
        {
            return;
        }

        // A button's DataContext is its SalesCommandButton, and the command is invoked by that
        // item's position in ToolbarCommands.
        var index = sender is Visual visual && visual.DataContext is SalesCommandButton button
            ? vm.ToolbarCommands.IndexOf(button)
            : -1;
        // -1 means no matching item, so nothing runs.
        if (index >= 0)
        {
            vm.InvokeToolbarCommand(index);
        }
    }
}
