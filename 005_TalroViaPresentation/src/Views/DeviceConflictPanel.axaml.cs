using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The device-conflict panel: two physical devices carrying one IMEI. Holds no decision
/// state — the host's view model owns the transition and every display below reads from it.
/// Escape stays with the host's sheet, so this panel adds exactly two keys: 1 removes the
/// duplicate and 2 keeps the second row.
/// </summary>
[EditionFeature(Feature.PhysicalGoods)]
public sealed partial class DeviceConflictPanel : UserControl
{
    private bool wasOpen;

    private DeviceConflictViewModel? watched;

    /// <summary>
    /// Null whenever the DataContext is not a DeviceConflictViewModel, so every handler below
    /// checks it before acting.
    /// </summary>
    private DeviceConflictViewModel? Model => DataContext as DeviceConflictViewModel;

    public DeviceConflictPanel()
    {
        InitializeComponent();
        // Each DataContext change moves the single subscription from the previous model to the
        // current one.
        DataContextChanged += (_, _) => Watch();
    }

    private void Watch()
    {
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
            watched = null;
        }

        if (Model is { } model)
        {
            watched = model;
            model.PropertyChanged += OnModelChanged;
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (sender is not DeviceConflictViewModel model)
        {
            return;
        }

        // When the panel opens, focus lands on the safe row.
        if (model.IsOpen && string.IsNullOrEmpty(change.PropertyName) && !wasOpen)
        {
            FocusSafeRow();
        }

        // Updated on every notification so the focus step runs once per closed-to-open
        // transition, not on each refresh while open.
        wasOpen = model.IsOpen;
    }

    private void FocusSafeRow()
    {
        // Posted at Loaded priority so the rows exist and are laid out before focus is sought; a
        // hidden panel takes no focus.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (!IsEffectivelyVisible)
                {
                    return;
                }

                // The remove row is the safe one; with the keyboard inside the card, Escape reaches
                // the card's own close.
                RemoveRow.Focus();
            },
            DispatcherPriority.Loaded);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || Model is not { IsOpen: true } model)
        {
            return;
        }

        // Modified digits are left to the host, so shortcuts like Ctrl+1 never trigger a decision.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (e.Key is Key.D1 or Key.NumPad1)
        {
            e.Handled = true;
            Observe(model.RemoveAsync());
        }
        else if (e.Key is Key.D2 or Key.NumPad2)
        {
            e.Handled = true;
            Observe(model.SecondAsync());
        }

        // Everything else — Tab, arrows, Enter, Escape — belongs to the host.
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.RemoveAsync());
        }
    }

    private void OnSecond(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.SecondAsync());
        }
    }

    private static void Observe(Task running)
    {
        // The task is handed off rather than awaited, so key and click handlers return at once.
        SerialNumbersPageView.Observe(running);
    }
}
