/*
 * Code-behind for the import steps view: each button handler takes the ImportFlowViewModel from
 * DataContext and does nothing when none is set. Choosing a file opens a single-file picker
 * filtered to CSV/TXT or any file. It then hands the model the file name plus a delegate that
 * reads the whole file as text only when the model calls it. Handlers pass the tasks they start to
 * Observe instead of awaiting them.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The import assistant's steps, shown for one <see cref="ImportFlowViewModel"/>.
/// </summary>
[EditionFeature(Feature.Import)]
public sealed partial class ImportStepsView : UserControl
{
    public ImportStepsView() => InitializeComponent();

    private ImportFlowViewModel? Model => DataContext as ImportFlowViewModel;

    internal static void Observe(Task running) =>
        ViewTasks.Observe(running);

    internal static async Task ChooseFileAsync(
        Control owner, ImportFlowViewModel model)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(model);
        var top = TopLevel.GetTopLevel(owner);
        // GetTopLevel gives null while the control is not attached to a window, so no picker can
        // open and the call ends quietly.
        if (top is null) return;

        var options = new FilePickerOpenOptions
        {
            Title = model.Words.ChooseFile,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(model.Words.FormatCsv)
                {
                    Patterns = ["*.csv", "*.txt"],
                },
                FilePickerFileTypes.All,
            ],
        };
        var files = await top.StorageProvider
            .OpenFilePickerAsync(options)
            .ConfigureAwait(true);
        // A cancelled picker yields an empty list, and the model is left untouched.
        if (files.Count == 0) return;

        var picked = files[0];
        await model.ChooseFileAsync(
            picked.Name,
            async () =>
            {
                await using var stream =
                    await picked.OpenReadAsync().ConfigureAwait(true);
                // UTF-8 is only the default, because the true flag lets a byte order mark choose
                // another encoding, such as a UTF-16 file that starts with a BOM.
                using var reader =
                    new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, true);
                return await reader.ReadToEndAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
    }

    private void OnChooseFile(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) Observe(ChooseFileAsync(this, model));
    }

    private void OnLeaveWizard(object? sender, RoutedEventArgs e) =>
        Model?.CancelWizard();

    private void OnOutcomePrimary(object? sender, RoutedEventArgs e) =>
        Model?.FinishOutcome();

    private void OnOutcomeSecondary(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;
        // The current outcome is finished first, and only then is the file picker opened again.
        model.FinishOutcome();
        Observe(ChooseFileAsync(this, model));
    }
}
