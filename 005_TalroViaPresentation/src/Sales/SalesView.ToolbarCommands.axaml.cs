/*
 * Routes a toolbar click to the view model by locating the clicked button's item in its command
 * list and invoking the command at that position.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Sales;

public sealed partial class SalesView : UserControl, IPageViewLifecycle
{
    private void OnToolbarCommand(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SalesViewModel vm)
        {
            return;
        }

        // A sender without a matching button item, or an item not in ToolbarCommands, yields -1,
        // so nothing runs.
        var index = sender is Visual visual && visual.DataContext is SalesCommandButton button
            ? vm.ToolbarCommands.IndexOf(button)
            : -1;
        if (index >= 0)
        {
            vm.InvokeToolbarCommand(index);
        }
    }
}
