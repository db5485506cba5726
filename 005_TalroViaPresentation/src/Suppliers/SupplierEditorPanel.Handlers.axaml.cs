/*
 * Code-behind for a supplier editor view. It tracks the view model taken from the DataContext,
 * moves focus to the name field when the model raises Opened, and routes keyboard saves, field
 * focus loss and button clicks into the model. Asynchronous model calls are handed to Observe
 * instead of being awaited. Attach and Detach keep at most one Opened subscription, which is
 * dropped when the control leaves the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Parties;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

public sealed partial class SupplierEditorPanel : UserControl
{
    public SupplierEditorPanel()
    {
        InitializeComponent();
        // Tunnel routing lets the panel see the save key before the focused child control handles
        // it.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble);
        DataContextChanged += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    public void FocusFirst()
    {
        // Posting at Loaded priority defers the focus request until the dispatcher reaches that
        // priority, rather than focusing immediately.
        Dispatcher.UIThread.Post(() => NameBox.Focus(), DispatcherPriority.Loaded);
    }

    internal static void Observe(System.Threading.Tasks.Task running) =>
        ViewTasks.Observe(running, "/_/src/Presentation/Suppliers/SupplierEditorPanel.axaml.cs");

    private SupplierEditorViewModel? model;

    private void Attach()
    {
        // Unsubscribes the previous model first, so swapping DataContext never leaves a stale
        // Opened handler attached.
        Detach();
        if (DataContext is SupplierEditorViewModel next)
        {
            model = next;
            model.Opened += OnOpened;
        }
    }

    private void Detach()
    {
        if (model is not null)
        {
            model.Opened -= OnOpened;
            model = null;
        }
    }

    private void OnOpened(object? sender, EventArgs e) => FocusFirst();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (model is { IsOpen: true } && model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            e.Handled = true;
            Observe(model.SaveAsync());
        }
    }

    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (model is not { IsOpen: true } || e.Source is not Avalonia.Visual source)
        {
            return;
        }

        var field = source.FindAncestorOfType<ValidatedTextBox>();
        // Only leaving the name or phone field starts the duplicate check. Other fields, or
        // sources outside any ValidatedTextBox, are ignored.
        if (field?.Name is "NameBox" or "PhoneBox")
        {
            Observe(model.CheckDuplicatesAsync());
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => model?.RequestClose();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (model is not null)
        {
            Observe(model.SaveAsync());
        }
    }

    private void OnToggleMore(object? sender, RoutedEventArgs e) => model?.ToggleMore();

    private void OnOpenOffer(object? sender, RoutedEventArgs e)
    {
        // The offer is read from the clicked control's DataContext. Clicks without a model or
        // without a SupplierOffer are ignored.
        if (model is null || sender is not Control { DataContext: SupplierOffer offer })
        {
            return;
        }

        model.ChooseExisting(offer.SupplierUid);
    }
}
