/*
 * Connects the refusal dialog's buttons to its view model. Synchronous actions call the model
 * directly, and asynchronous ones hand their task to ViewTasks.ObserveAndRethrow instead of
 * awaiting it. Choosing a backup opens the platform file picker first and passes one local path on
 * to the model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation;

/// <summary>
/// Code-behind for the newer-data refusal dialog. It offers downloading the newer version, restoring the
/// pre-update backup or choosing a backup file, and it is always closeable by its own Close button.
/// </summary>
public sealed partial class NewerDataRefusalWindow : Window
{
    public NewerDataRefusalWindow(NewerDataRefusalViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Set before InitializeComponent so the loaded markup starts with this model as its data
        // context.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Throws InvalidCastException if DataContext is later replaced with another type.
    /// </summary>
    private NewerDataRefusalViewModel Model => (NewerDataRefusalViewModel)DataContext!;

    private void OnOpenDownload(object? sender, RoutedEventArgs e) => Observe(Model.OpenDownloadAsync());

    private void OnRestoreThis(object? sender, RoutedEventArgs e) => Model.BeginRestoreUpdateBackup();

    private void OnChoose(object? sender, RoutedEventArgs e) => Observe(ChooseAsync());

    private void OnConfirmRestore(object? sender, RoutedEventArgs e) => Observe(Model.ConfirmRestoreAsync());

    private void OnCancelConfirmation(object? sender, RoutedEventArgs e) => Model.TryCancelConfirmation();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async Task ChooseAsync()
    {
        // Captured once so the whole picker flow uses the same model across the awaits.
        var model = Model;
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = model.PickerTitle,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(model.PickerType) { Patterns = new[] { "*.sellybak" } } },
        }).ConfigureAwait(true);
        // A cancelled picker returns no files, so nothing happens.
        if (result.Count > 0)
        {
            var path = result[0].TryGetLocalPath();
            // Items with no local path are skipped.
            if (!string.IsNullOrEmpty(path))
            {
                await model.ChooseFileAsync(path).ConfigureAwait(true);
            }
        }
    }

    private static void Observe(Task work) => ViewTasks.ObserveAndRethrow(work);
}
