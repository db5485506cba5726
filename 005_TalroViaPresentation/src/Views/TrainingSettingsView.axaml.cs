/*
 * Avalonia control that takes a TrainingSettingsViewModel as its DataContext; its click handlers
 * forward to SwitchAsync, ResumeAsync or ClearAsync only while the DataContext holds that
 * view-model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Code-behind only bridges button clicks onto the view-model async commands.</summary>
public sealed partial class TrainingSettingsView : UserControl
{
    public TrainingSettingsView(TrainingSettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Design-time/tooling constructor.
    /// </summary>
    public TrainingSettingsView()
    {
        // DataContext stays unset here, so every click handler does nothing unless a view-model is
        // assigned later.
        InitializeComponent();
    }

    private async void OnSwitch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TrainingSettingsViewModel vm)
        {
            // ConfigureAwait(true) resumes on the UI thread; as this handler is async void, any
            // exception from the command goes to the synchronization context, not to a caller.
            await vm.SwitchAsync().ConfigureAwait(true);
        }
    }

    private async void OnResume(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TrainingSettingsViewModel vm)
        {
            await vm.ResumeAsync().ConfigureAwait(true);
        }
    }

    private async void OnClear(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TrainingSettingsViewModel vm)
        {
            await vm.ClearAsync().ConfigureAwait(true);
        }
    }
}
