/*
 * Code-behind for a settings page that lists locations: each handler reads the view model from
 * DataContext and passes adds, edits, saves, archive or restore actions and confirmation answers
 * on to it. Row buttons name their location by a Guid in Tag, and a click without one, or without
 * the expected view model, does nothing. Escape closes one open dialog at a time.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using Button = Avalonia.Controls.Button;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.MultiLocation)]
public sealed partial class LocationSettingsView : UserControl
{
    public LocationSettingsView(LocationSettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // The page keeps the keyboard once a form or question it hid had it, so the next Escape still reaches it.
        Focusable = true;
    }

    /// <summary>Escape closes the open form or question, one at a time; a form with something typed asks first.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && DataContext is LocationSettingsViewModel { IsAnyDialogOpen: true } viewModel)
        {
            // Marking the event handled stops parent controls from also acting on this Escape.
            e.Handled = true;
            viewModel.RequestClose();
            Focus();
        }

        // Base handling runs whether or not Escape was consumed above.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Leaves DataContext unset, so every handler below does nothing until a view model is
    /// assigned.
    /// </summary>
    public LocationSettingsView() => InitializeComponent();

    private void OnBeginAdd(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocationSettingsViewModel viewModel) viewModel.BeginAdd();
    }

    private void OnCloseForm(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocationSettingsViewModel viewModel) viewModel.RequestClose();
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocationSettingsViewModel viewModel)
            await viewModel.SaveAsync().ConfigureAwait(true);
    }

    private void OnEdit(object? sender, RoutedEventArgs e)
    {
        // Each row's Edit button carries the location's uid in Tag.
        if (sender is Button { Tag: Guid id } && DataContext is LocationSettingsViewModel viewModel) viewModel.BeginEdit(id);
    }

    private async void OnArchive(object? sender, RoutedEventArgs e)
        => await ArchiveAsync(sender, true).ConfigureAwait(true);

    private async void OnRestore(object? sender, RoutedEventArgs e)
        => await ArchiveAsync(sender, false).ConfigureAwait(true);

    /// <summary>
    /// OnArchive passes true and OnRestore passes false. Failures go to NoteActionFailure, so the
    /// async void callers are not left with an exception.
    /// </summary>
    private async Task ArchiveAsync(object? sender, bool archive)
    {
        if (sender is not Button { Tag: Guid id } || DataContext is not LocationSettingsViewModel viewModel) return;
        try
        {
            await viewModel.ArchiveAsync(id, archive).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            viewModel.NoteActionFailure(exception);
        }
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        // The prompt is captured once, so this call answers the question that is open at the time
        // of the click.
        if (DataContext is LocationSettingsViewModel viewModel && viewModel.Confirm.Prompt is { } prompt)
            Observe(prompt.ConfirmAsync());
    }

    /// <summary>
    /// Passes the confirmation task to ViewTasks on the current context instead of awaiting it in
    /// the click handler.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.ObserveOnCurrentContext(running);

    private void OnCancelConfirmation(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LocationSettingsViewModel viewModel) viewModel.Confirm.Close();
    }
}
